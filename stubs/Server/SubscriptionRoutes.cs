// Part of the service stand-in: the subscription as base64 share links with its routing profile,
// the geo files that profile names, the key's QR code, key replacement, the devices, and the admin's
// OpenFlux status and profile for restricted networks.
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class SubscriptionRoutes
{
    /// <summary>Nodes on host names that resolve to this machine; nothing listens on port 9.</summary>
    static string[] Nodes(string id) =>
    [
        $"vless://{id}@vpn-service.example:443?type=ws&security=tls&path=%2Fws&sni=vpn-service.example#🇵🇱 Польша",
        "vmess://" + Base64($$"""{"v":"2","ps":"🇸🇪 Швеция","add":"sub.vpn-service.example","port":"443","id":"{{id}}","net":"grpc","path":"vpn","tls":"tls"}"""),
        $"trojan://{id}@updates.example:443?security=tls&type=tcp#🇳🇱 Нидерланды",
        "ss://" + Base64("chacha20-ietf-poly1305:" + id) + "@vpn-service.example:443#🇩🇪 Германия",
        $"hysteria2://{id}@vpn-service.example:9?sni=vpn-service.example#🇫🇮 Финляндия"
    ];

    /// <summary>The OpenFlux subscription: the Swedish vless node over XHTTP that the carrier needs.</summary>
    static string[] FluxLinks(string id) =>
    [
        $"vless://{id}@vpn-service.example:443?type=xhttp&security=tls&path=%2Fflux&mode=packet-up&sni=vpn-service.example#🇸🇪 Швеция · OpenFlux",
        $"trojan://{id}@updates.example:443?security=tls#🇳🇱 Нидерланды · запасной"
    ];

    static readonly string Routing = "happ://routing/onadd/" + Base64(new JsonObject
    {
        ["Name"] = "VeldeRia", ["LastUpdated"] = "2026-12-01",
        ["Geoipurl"] = "https://vpn-service.example/routing/geoip.dat",
        ["Geositeurl"] = "https://vpn-service.example/routing/geosite.dat",
        ["ProxySites"] = new JsonArray("geosite:youtube"), ["DirectSites"] = new JsonArray("domain:ru"),
        ["RemoteDNSType"] = "DOH", ["RemoteDNSDomain"] = "https://cloudflare-dns.com/dns-query"
    }.ToJsonString());

    public static void Map(WebApplication app)
    {
        app.MapGet("/sub/{key}", (HttpContext http, string key) => Locked(() => Download(http, key, head: false)));
        app.MapMethods("/sub/{key}", ["HEAD"], (HttpContext http, string key) => Locked(() => Download(http, key, head: true)));
        app.MapGet("/routing/{file}", (string file) => file is "geoip.dat" or "geosite.dat"
            ? Results.File(Encoding.UTF8.GetBytes($"{file}: stand-in routing data\n"), "application/octet-stream")
            : Results.NotFound());
        app.MapGet("/api/v1/me/subscription/qr", (HttpContext http) => Locked(() =>
            Me(http).Subscription()?["subscription_url"]?.GetValue<string>() is { } url && Me(http).HasAccess
                ? Results.File(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 8), "image/png")
                : Fail(404, "Ключ подписки недоступен.")));
        app.MapPost("/api/v1/me/subscription/revoke", (HttpContext http) => Locked(() =>
        {
            Me(http).SubscriptionKey = Store.NewKey();
            return Json(Me(http).Subscription());
        }));
        app.MapGet("/api/v1/me/devices", (HttpContext http) => Locked(() => Json(new JsonArray(Me(http).Devices
            .Select(device => (JsonNode)new JsonObject
            {
                ["id"] = device.Id, ["device_name"] = "Устройство " + device.Hwid[..Math.Min(6, device.Hwid.Length)],
                ["platform"] = device.Platform, ["last_seen_at"] = device.LastSeen
            }).ToArray()))));
        app.MapGet("/api/v1/me/openflux", (HttpContext http) => Locked(() => Json(new JsonObject
        {
            ["available"] = Me(http).Role == "admin", ["traffic_used_bytes"] = 0L
        })));
        app.MapPost("/api/v1/me/openflux/profile", (HttpContext http, JsonObject body) => Locked(() => Me(http).Role != "admin"
            ? Fail(403, "Тестовый режим доступен только администратору.")
            : Json(new JsonObject
            {
                ["expires_at"] = DateTimeOffset.UtcNow.AddDays(1), ["native_exit"] = false,
                ["secret"] = Store.NewKey(), ["device_id"] = body["device_id"]?.GetValue<string>(),
                ["specs"] = new JsonObject { ["transport"] = "dns-tunnel", ["domain"] = "t.vpn-service.example" },
                ["subscription_url"] = $"https://sub.vpn-service.example/sub/{Me(http).FluxKey}"
            })));
        app.MapDelete("/api/v1/me/devices/{id}", (HttpContext http, string id) => Locked(() =>
            Me(http).Devices.RemoveAll(device => device.Id == id) > 0 ? Done() : Fail(404, "Устройство не найдено.")));
    }

    /// <summary>
    /// Counts the device by x-hwid against the limit. The site host sends the routing profile with the
    /// list; the subscription host answers it to HEAD only.
    /// </summary>
    static IResult Download(HttpContext http, string key, bool head)
    {
        if (Store.Accounts.FirstOrDefault(item => item.FluxKey == key && item.Role == "admin") is { } admin)
            return head ? Results.Ok() : Results.Text(Base64(string.Join('\n', FluxLinks(admin.Id))), "text/plain");
        var account = Store.Accounts.FirstOrDefault(item => item.SubscriptionKey == key);
        if (account is null || !account.HasAccess) return Results.NotFound();
        string hwid = http.Request.Headers["x-hwid"].ToString();
        if (hwid.Length > 0)
        {
            if (account.Devices.Find(device => device.Hwid == hwid) is { } known) known.LastSeen = DateTimeOffset.UtcNow;
            else if (account.Devices.Count >= account.DeviceLimit)
            {
                http.Response.Headers["x-hwid-device-limit-exceeded"] = "true";
                return Results.StatusCode(403);
            }
            else account.Devices.Add(new Device(hwid, http.Request.Headers["x-device-os"].ToString()));
        }
        if (head || http.Request.Host.Host == "vpn-service.example") http.Response.Headers["routing"] = Routing;
        return head ? Results.Ok() : Results.Text(Base64(string.Join('\n', Nodes(account.Id))), "text/plain");
    }

    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}
