/*
 * Checks signed update manifests and the package download in AppUpdates. Envelope signs one string
 * with the RSA key read from update-private.pem beside the test binaries, but base64-encodes
 * another as the payload. Passing two different strings therefore builds a tampered envelope. The
 * async tests call Service.Ensure first and give each AppUpdates a fresh temp directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using VeldeRia;

namespace VeldeRia.Tests;

public class UpdateTests
{
    static byte[] Envelope(string payload, string signedPayload)
    {
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private.pem")));
        // RSA-PSS over SHA-256 of the UTF-8 bytes, which VerifyManifest has to accept for the
        // first test to pass.
        var signature = key.SignData(Encoding.UTF8.GetBytes(signedPayload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
            ["signature"] = Convert.ToBase64String(signature)
        }.ToJsonString());
    }

    static string Payload(string version) => new JsonObject
    {
        ["schema"] = 1,
        ["releases"] = new JsonObject
        {
            ["linux-x64"] = new JsonObject
            {
                ["version"] = version, ["url"] = "https://updates.example/downloads/velderia.pkg",
                ["size"] = 12, ["sha256"] = new string('a', 64), ["notes"] = "Исправления"
            }
        }
    }.ToJsonString();

    [Fact]
    public void ManifestSignedWithTheDevelopmentKeyVerifiesAndAChangedPayloadIsRefused()
    {
        var release = AppUpdates.VerifyManifest(Envelope(Payload("0.7.0"), Payload("0.7.0")), "linux-x64");
        Assert.Equal("0.7.0", release.Version);
        // The manifest holds 64 lowercase a's, and the returned release has them uppercased. A
        // platform absent from releases gives null rather than an error.
        Assert.Equal(new string('A', 64), release.Sha256);
        Assert.Null(AppUpdates.VerifyManifest(Envelope(Payload("0.7.0"), Payload("0.7.0")), "windows-x64"));

        // The payload says 9.0.0 but the signature covers 0.7.0, so verification throws instead of
        // returning a release.
        Assert.Throws<CryptographicException>(() =>
            AppUpdates.VerifyManifest(Envelope(Payload("9.0.0"), Payload("0.7.0")), "linux-x64"));
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedVerifiedAndAChangedCopyRefused()
    {
        Service.Ensure();
        using var updates = new AppUpdates("linux-x64", AppUpdates.ClientVersion, Directory.CreateTempSubdirectory().FullName);
        await updates.CheckAsync(manual: true, CancellationToken.None);
        Assert.True(updates.Ready);
        Assert.Equal("Обновить до 0.7.0", updates.Message);
        Assert.Equal("VeldeRia 0.7.0: исправления подключения и оплаты.", updates.Notes);
        string path = await updates.GetVerifiedPackageAsync(CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "downloads", "velderia-linux-x64.pkg")), File.ReadAllBytes(path));

        // Appending bytes to the downloaded package makes the next verified fetch throw with the
        // user-facing message instead of returning the path again.
        File.AppendAllText(path, "changed");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updates.GetVerifiedPackageAsync(CancellationToken.None));
        Assert.Equal("Подпись или контрольная сумма обновления неверна.", error.Message);
    }

    [Fact]
    public async Task TheSameVersionIsReportedCurrent()
    {
        Service.Ensure();
        using var updates = new AppUpdates("linux-x64", "0.7.0", Directory.CreateTempSubdirectory().FullName);
        await updates.CheckAsync(manual: true, CancellationToken.None);
        // An installed version equal to the manifest's 0.7.0 means no update is offered.
        Assert.False(updates.Available);
        Assert.Equal("Установлена актуальная версия 0.7.0", updates.Message);
    }
}
