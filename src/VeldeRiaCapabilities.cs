using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace VeldeRia;

/// <summary>SHA-256 release описание, проверенное по подписи manifest.</summary>
public sealed record AppRelease(string Version, Uri Url, long Size, string Sha256, string Notes, string Platform);

/// <summary>Серверное обновление без Play Market: подписанный manifest → HTTPS-пакет → встроенный installer.</summary>
public sealed class AppUpdates : IDisposable
{
    public const string ClientVersion = "0.6.11";
    /// <summary>
    /// Its host also limits where packages may come from, because VerifyManifest rejects any
    /// release URL on another host.
    /// </summary>
    public static readonly Uri ManifestUrl = new("https://updates.example/downloads/update.json");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode. With no client
    /// timeout, time limits come only from the linked token in CheckAsync.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Lets one check run at a time. CheckAsync waits zero milliseconds, so an overlapping call
    /// returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1);
    private string platform;
    private string currentVersion;
    private string cacheDirectory;
    /// <summary>
    /// Set only after a manifest has been verified, so a failed automatic check is tried again on
    /// the next call.
    /// </summary>
    private DateTimeOffset lastCheck;
    private AppRelease release;
    /// <summary>
    /// Non-null only after the file at this path has passed the size and hash check for the current
    /// release.
    /// </summary>
    private string packagePath;

    public AppUpdates(string platform, string currentVersion, string cacheDirectory)
    {
        this.platform = platform;
        this.currentVersion = currentVersion;
        this.cacheDirectory = cacheDirectory;
        client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        Message = "Проверить обновления";
    }

    public string Message { get; private set; }
    public string Notes => release?.Notes ?? "";
    public bool Busy { get; private set; }
    public bool Ready => packagePath is not null;
    public bool Available => release is not null;
    public string AvailableVersion => release?.Version;
    public event Action Changed;
    /// <summary>
    /// Runs the whole flow: throttle, lock, manifest, version compare, and optional download. Most
    /// expected failures become a message instead of an exception. Changed is raised on each
    /// message and once more when the check ends.
    /// </summary>
    public async Task CheckAsync(bool manual, CancellationToken ct, bool download = true)
    {
        // Automatic checks run at most once a day after the last verified manifest; manual checks
        // skip this limit.
        if (!manual && DateTimeOffset.UtcNow - lastCheck < TimeSpan.FromDays(1)) return;
        // Returns quietly if another check holds the lock or if the caller has already cancelled.
        try { if (!await serial.WaitAsync(0, ct)) return; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        Busy = true;
        try
        {
            SetMessage("Проверяем обновления…");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 20-minute deadline covers both the manifest request and the package download.
            deadline.CancelAfter(TimeSpan.FromMinutes(20));
            using var response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // The 128 KiB cap matches the size check in VerifyManifest.
            var bytes = await ReadLimitedAsync(response.Content, 128 * 1024, deadline.Token);
            var available = VerifyManifest(bytes, platform);
            lastCheck = DateTimeOffset.UtcNow;
            // No entry for this platform, or a version not above the installed one (for example
            // 0.6.11 against 0.6.11), clears any earlier release and cached path.
            if (available is null || Version.Parse(available.Version) <= Version.Parse(currentVersion))
            {
                release = null;
                packagePath = null;
                SetMessage($"Установлена актуальная версия {currentVersion}");
                return;
            }
            // A cached package stays ready only if the same hash is offered again. A re-check with
            // download off then keeps Ready true.
            if (release?.Sha256 != available.Sha256) packagePath = null;
            release = available;
            if (!download)
            {
                SetMessage("Доступна новая версия " + available.Version);
                return;
            }
            Directory.CreateDirectory(cacheDirectory);
            var extension = platform == "windows-x64" ? ".msi" : ".apk";
            // Naming the file by its hash lets a later check reuse it, and different releases
            // never share a file.
            var path = Path.Combine(cacheDirectory, available.Sha256 + extension);
            // A valid file already in the cache skips the download completely.
            if (!await ValidatePackageAsync(path, available, deadline.Token))
            {
                // A unique ".part" name keeps an unfinished download away from the final path.
                var temporary = $"{path}.{Guid.NewGuid():N}.part";
                try
                {
                    using var packageResponse = await client.GetAsync(available.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                    packageResponse.EnsureSuccessStatusCode();
                    await using var input = await packageResponse.Content.ReadAsStreamAsync(deadline.Token);
                    await using (var output = File.Create(temporary))
                    {
                        var buffer = new byte[65536];
                        int read, previous = -1;
                        while ((read = await input.ReadAsync(buffer, deadline.Token)) != 0)
                        {
                            // Stops as soon as the stream would pass the announced size, checked
                            // before writing, so the file never grows beyond Size bytes.
                            if (output.Length + read > available.Size) throw new InvalidDataException("Размер обновления не совпадает.");
                            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                            // Size is at least 1 after VerifyManifest, so the division is safe.
                            // For example, 25 MiB written of 100 MiB gives 25. A message is sent
                            // only when the whole percent changes.
                            int percent = (int)(output.Length * 100 / available.Size);
                            if (percent != previous) { previous = percent; SetMessage($"Скачиваем {available.Version} · {percent}%"); }
                        }
                    }
                    // The full file must match both the size and the hash before it replaces
                    // anything.
                    if (!await ValidatePackageAsync(temporary, available, deadline.Token)) throw new InvalidDataException("Проверка файла обновления не пройдена.");
                    File.Move(temporary, path, true);
                }
                finally { File.Delete(temporary); }
            }
            // Stores the signed manifest beside the package so a later recheck needs nothing held
            // in memory.
            await File.WriteAllBytesAsync(path + ".manifest", bytes, deadline.Token);
            packagePath = path;
            SetMessage("Обновить до " + available.Version);
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is HttpRequestException or IOException or System.Security.Cryptography.CryptographicException or
                                                System.Text.Json.JsonException or FormatException or OperationCanceledException or UnauthorizedAccessException or
                                                KeyNotFoundException or InvalidOperationException or InvalidDataException)
        {
            // If an earlier package is still ready, the message offers to install it again instead
            // of reporting plain failure.
            SetMessage(Ready ? "Обновление готово · повторить установку" : "Не удалось получить обновление · повторить");
            return;
        }
        finally { Busy = false; Changed?.Invoke(); serial.Release(); }

    }
    public async Task<string> GetVerifiedPackageAsync(CancellationToken ct)
    {
        // Fails unless a download has finished and been verified.
        if (packagePath is null) throw new InvalidOperationException("Обновление ещё не загружено.");
        // Checks the file on disk again right before handing it out instead of trusting state from
        // the earlier check.
        await VerifyCachedPackageAsync(packagePath, platform, currentVersion, ct);
        return packagePath;
    }
    /// <summary>Повторная проверка кэша перед передачей файла внешнему установщику.</summary>
    public static async Task VerifyCachedPackageAsync(string path, string platform, string currentVersion, CancellationToken ct)
    {
        // Reads the manifest saved beside the package. If it is missing, the read throws.
        var release = VerifyManifest(await File.ReadAllBytesAsync(path + ".manifest", ct), platform);
        // Also refuses a package whose version is no longer newer, for example after the update
        // was already installed.
        if (release is null || Version.Parse(release.Version) <= Version.Parse(currentVersion) ||
            !await ValidatePackageAsync(path, release, ct)) throw new InvalidDataException("Подпись или контрольная сумма обновления неверна.");
    }
    /// <summary>Проверяет {payload,signature} малого JSON-manifest встроенным publickey.</summary>
    public static AppRelease VerifyManifest(byte[] envelope, string platform)
    {
        // The same 128 KiB limit as ReadLimitedAsync, so callers that read files directly are
        // limited too.
        if (envelope.Length > 128 * 1024) throw new InvalidDataException("Манифест слишком большой.");
        using var document = System.Text.Json.JsonDocument.Parse(envelope);
        // The envelope holds two base64 strings. A missing property throws KeyNotFoundException.
        byte[] payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString());
        byte[] signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString());
        var assembly = typeof(AppUpdates).Assembly;
        // The PEM public key comes from an embedded resource.
        using var keyStream = assembly.GetManifestResourceStream("VeldeRia.UpdatePublicKey")!;
        using var reader = new StreamReader(keyStream);
        using var key = System.Security.Cryptography.RSA.Create();
        key.ImportFromPem(reader.ReadToEnd());
        // The signature covers the raw payload bytes, so the payload is parsed as JSON only after
        // it has been verified.
        if (!key.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pss))
            throw new System.Security.Cryptography.CryptographicException("Неверная подпись обновления.");
        using var signedManifest = System.Text.Json.JsonDocument.Parse(payload);
        var root = signedManifest.RootElement;
        // Only schema 1 is accepted.
        if (root.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Неизвестный формат обновления.");
        // A missing entry for this platform returns null, which callers treat as "no update".
        if (!root.GetProperty("releases").TryGetProperty(platform, out var entry)) return null;
        string version = entry.GetProperty("version").GetString();
        string raw = entry.GetProperty("url").GetString();
        long size = entry.GetProperty("size").GetInt64();
        // Uppercased to match the output of Convert.ToHexString in ValidatePackageAsync.
        string sha = entry.GetProperty("sha256").GetString().ToUpperInvariant();
        // The entry is accepted only if the version parses, the URL is HTTPS on the manifest host
        // under /downloads/, the size is between 1 byte and 512 MiB, and the hash has 64 hex
        // characters.
        if (!Version.TryParse(version, out _) || !VeldeRiaApi.TryHttps(raw, out var uri) || uri.Host != ManifestUrl.Host || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
            size <= 0 || size > 512L * 1024 * 1024 || sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) throw new InvalidDataException("Неверные параметры обновления.");
        return new(version, uri, size, sha, entry.GetProperty("notes").GetString() ?? "", platform);
    }
    private static async Task<bool> ValidatePackageAsync(string path, AppRelease release, CancellationToken ct)
    {
        // Comparing the length first avoids hashing a file of the wrong size.
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash) == release.Sha256;
    }
    /// <summary>
    /// Reads into memory and throws as soon as the total would pass limit. For example, with 131000
    /// bytes held and 8192 more read, 131072 is passed.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) != 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException("Ответ слишком большой.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    private void SetMessage(string text) { Message = text; Changed?.Invoke(); }
    public void Dispose() => client.Dispose();

}

/// <summary>Профиль маршрутизации Happ из подписки или встроенный по умолчанию.</summary>
internal sealed class HappRouting
{
    /// <summary>
    /// Set only after every needed geo file exists, so it stays null when no geo rules are used.
    /// </summary>
    public string AssetDirectory { get; private set; }
    private readonly System.Text.Json.Nodes.JsonObject profile;
    private const string Prefix = "happ://routing/";
    /// <summary>
    /// Shared by all downloads, with no redirects and a 45-second client timeout.
    /// </summary>
    private static readonly HttpClient GeoClient = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(45) };

    public HappRouting(System.Text.Json.Nodes.JsonObject profile) => this.profile = profile;

    /// <summary>Декодирует профиль из заголовка/строки подписки или берёт встроенный.</summary>
    public static (string Subscription, HappRouting Routing) Parse(string text, string header)
    {
        string decoded = text;
        // Text that contains "://" or looks like JSON is used as it is. Other text is tried as
        // base64, and the raw text is kept if decoding fails.
        if (!text.Contains("://", StringComparison.Ordinal) && !text.TrimStart().StartsWith('{') && !text.TrimStart().StartsWith('['))
        {
            try { decoded = Decode(text); } catch (FormatException) { }
        }
        var lines = decoded.Split('\n');
        // The header takes priority. Without it, the last routing line in the subscription is
        // used.
        string value = header?.Trim();
        if (string.IsNullOrEmpty(value)) value = lines.Select(line => line.Trim()).LastOrDefault(line => line.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));
        // Routing lines are removed from the decoded text. Without such lines the original text is
        // returned undecoded.
        string subscription = lines.Any(line => line.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            ? string.Join('\n', lines.Where(line => !line.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)))
            : text;
        if (string.Equals(value, "happ://routing/off", StringComparison.OrdinalIgnoreCase)) return (subscription, null);
        try
        {
            // With no routing value at all, the embedded default profile is used.
            if (string.IsNullOrEmpty(value))
            {
                using var stream = typeof(HappRouting).Assembly.GetManifestResourceStream("VeldeRia.HappRouting")!;
                return (subscription, new(System.Text.Json.Nodes.JsonNode.Parse(stream)!.AsObject()));
            }
            // Both commands carry a base64 JSON object after the prefix.
            foreach (string command in new[] { "onadd/", "add/" })
            {
                string prefix = Prefix + command;
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return (subscription, new(System.Text.Json.Nodes.JsonNode.Parse(Decode(value[prefix.Length..]))!.AsObject()));
            }
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Invalid base64, JSON that is not an object, or JSON that fails to parse becomes one
            // user-facing error.
            throw new VeldeRiaException("В подписке неверный профиль маршрутизации Happ.");
        }
        // Any other routing command ends here.
        throw new VeldeRiaException("Подписка использует неизвестный формат маршрутизации Happ.");
    }

    private static string Decode(string text)
    {
        // Turns base64url into standard base64: removes whitespace, maps '-' and '_', and pads to
        // a multiple of four, so 6 characters get "==".
        text = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace('-', '+').Replace('_', '/');
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(((text.Length + 3) / 4) * 4, '=')));
    }
    private string Value(string key) => profile[key]?.ToString();
    private string[] Values(string key)
    {
        // A key that is absent or not an array gives an empty list. Null entries and empty strings
        // are dropped.
        if (profile[key] is not System.Text.Json.Nodes.JsonArray values) return [];
        return values.Select(x => x?.GetValue<string>()).OfType<string>().Where(x => x.Length > 0).ToArray();
    }

    /// <summary>Скачивает geo-базы Happ, нужные выбранным правилам.</summary>
    public async Task LoadAssetsAsync(string root, CancellationToken ct)
    {
        // Geo files are needed only when some rule uses the "geoip:" or "geosite:" form.
        bool needsGeoIp = new[] { "BlockIp", "ProxyIp", "DirectIp" }.SelectMany(Values).Any(value => value.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase));
        bool needsGeoSite = new[] { "BlockSites", "ProxySites", "DirectSites" }.SelectMany(Values).Any(value => value.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase));
        if (!needsGeoIp && !needsGeoSite) return;
        string ipUrl = Value("Geoipurl"), siteUrl = Value("Geositeurl");
        // The cache folder is keyed by a hash of both URLs and LastUpdated, so a profile with a
        // new LastUpdated downloads into a fresh folder.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{ipUrl}\n{siteUrl}\n{Value("LastUpdated")}")));
        string dir = Path.Combine(root, key);
        Directory.CreateDirectory(dir);
        var downloads = new List<Task>();
        if (needsGeoIp) downloads.Add(DownloadAsync(ipUrl, Path.Combine(dir, "geoip.dat"), ct));
        if (needsGeoSite) downloads.Add(DownloadAsync(siteUrl, Path.Combine(dir, "geosite.dat"), ct));
        // Both files download at the same time. AssetDirectory is set only if both succeed.
        await Task.WhenAll(downloads).ConfigureAwait(false);
        AssetDirectory = dir;
    }
    private static async Task DownloadAsync(string url, string path, CancellationToken ct)
    {
        // Files appear under the final name only after a complete download, so an existing file is
        // reused.
        if (File.Exists(path)) return;
        if (!VeldeRiaApi.TryHttps(url, out var uri)) throw new VeldeRiaException("В профиле Happ нет корректной ссылки на базу маршрутизации.");
        string temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            using var response = await GeoClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using (var output = File.Create(temp))
            {
                var buffer = new byte[65536];
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) != 0)
                {
                    // Caps each database at 48 MiB.
                    if (output.Length + read > 48L * 1024 * 1024) throw new VeldeRiaException("База маршрутизации превышает допустимый размер.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
                }
                // An empty response is rejected so it is never cached as a valid file.
                if (output.Length == 0) throw new VeldeRiaException("Сервис вернул пустую базу маршрутизации.");
            }
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }
    /// <summary>Переносит правила и DNS профиля в конфигурацию Xray.</summary>
    public void Apply(System.Text.Json.Nodes.JsonObject config)
    {
        // Rules are added after any rules already in the config, which must already have a
        // routing.rules array.
        var rules = config["routing"]!["rules"]!.AsArray();
        // Block rules come first, so a blocked entry wins over a direct or proxied one.
        foreach (var (kind, tag) in new[] { ("Block", "block"), ("Direct", "direct"), ("Proxy", "velderia") })
        {
            // Each kind adds at most one IP rule and one domain rule, and empty lists add nothing.
            AddRule(rules, "ip", Values(kind + "Ip"), tag);
            AddRule(rules, "domain", Values(kind + "Sites"), tag);
        }
        // Only the outbounds that some rule names are added.
        var outbounds = config["outbounds"]!.AsArray();
        // The blackhole and freedom outbounds are added only when a rule's outboundTag names them.
        foreach (var (tag, protocol) in new[] { ("block", "blackhole"), ("direct", "freedom") })
            if (rules.Any(rule => rule?["outboundTag"]?.GetValue<string>() == tag))
                outbounds.Add(new System.Text.Json.Nodes.JsonObject { ["tag"] = tag, ["protocol"] = protocol });
        // The remote resolver replaces the default servers. The domestic one answers only for the
        // direct sites.
        if (Resolver("Remote") is { } remote) config["dns"]!["servers"] = new System.Text.Json.Nodes.JsonArray(remote);
        // The domestic server is added with the direct-site list as its domains. It goes after the
        // remote server when one was set, otherwise after the servers already in the config.
        if (Resolver("Domestic") is { } domestic && Values("DirectSites") is { Length: > 0 } direct)
            config["dns"]!["servers"]!.AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["address"] = domestic, ["domains"] = Strings(direct) });
    }
    private string Resolver(string kind)
    {
        // "DOH" needs an HTTPS URL and "DOU" needs an IP taken from DNSIP or Dns. Any other type,
        // or an invalid value, gives null, and the config is left unchanged.
        return profile[kind + "DNSType"]?.ToString().ToUpperInvariant() switch
        {
            "DOH" => VeldeRiaApi.TryHttps(Value(kind + "DNSDomain"), out var uri) ? uri.AbsoluteUri : null,
            "DOU" => System.Net.IPAddress.TryParse(Value(kind + "DNSIP") ?? Value(kind + "Dns"), out var ip) ? ip.ToString() : null,
            _ => null,
        };
    }
    private static System.Text.Json.Nodes.JsonArray Strings(string[] values) => new(values.Select(value => System.Text.Json.Nodes.JsonValue.Create(value)).ToArray());
    private static void AddRule(System.Text.Json.Nodes.JsonArray rules, string key, string[] values, string tag)
    {
        if (values.Length == 0) return;
        // Each rule matches only traffic from the inbound tagged "tun".
        rules.Add(new System.Text.Json.Nodes.JsonObject { ["type"] = "field", ["inboundTag"] = new System.Text.Json.Nodes.JsonArray("tun"), [key] = Strings(values), ["outboundTag"] = tag });
    }
}
