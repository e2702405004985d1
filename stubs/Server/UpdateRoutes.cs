// Part of the service stand-in: the update host, updates.example. Its manifest announces the package
// file beside this server for linux-x64 under the version that VELDERIA_STUB_UPDATE_VERSION names
// (0.7.0 when unset), and is signed RSA-PSS SHA-256 with the development key update-private.pem.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class UpdateRoutes
{
    const string Package = "velderia-linux-x64.pkg";
    public static string Version = Environment.GetEnvironmentVariable("VELDERIA_STUB_UPDATE_VERSION") ?? "0.7.0";

    public static void Map(WebApplication app)
    {
        string directory = Path.Combine(AppContext.BaseDirectory, "downloads");
        app.MapGet("/downloads/update.json", () =>
        {
            byte[] package = File.ReadAllBytes(Path.Combine(directory, Package));
            byte[] payload = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["schema"] = 1,
                ["releases"] = new JsonObject
                {
                    ["linux-x64"] = new JsonObject
                    {
                        ["version"] = Version, ["url"] = "https://updates.example/downloads/" + Package,
                        ["size"] = package.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
                        ["notes"] = $"VeldeRia {Version}: исправления подключения и оплаты."
                    }
                }
            }.ToJsonString());
            using var key = RSA.Create();
            key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private.pem")));
            return Json(new JsonObject
            {
                ["payload"] = Convert.ToBase64String(payload),
                ["signature"] = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            });
        }).RequireHost("updates.example");
        app.MapGet("/downloads/{file}", (string file) => file == Package
            ? Results.File(Path.Combine(directory, Package), "application/octet-stream")
            : Results.NotFound()).RequireHost("updates.example");
    }
}
