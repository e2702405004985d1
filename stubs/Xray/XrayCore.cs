// Stand-in for the native Xray core's JSON bridge, which can't be had on this machine. It speaks the
// same envelope ({"apiVersion":3,"method","payload"} in, {"success","data"|"error"} out), turns share
// links into outbounds, checks a config before "running" it, opens its socks inbounds as a direct
// relay and measures TCP connect delays. The tun device is not rebuilt: its inbound is only recorded.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Xray;

public static class XrayCore
{
    static readonly object Gate = new();
    static readonly List<Socks5Relay> Inbounds = [];

    /// <summary>The tun inbound of the running config, or null when stopped.</summary>
    public static JsonObject? Tun { get; private set; }

    public static string Invoke(string request)
    {
        try
        {
            var call = JsonNode.Parse(request)!.AsObject();
            if (call["apiVersion"]?.GetValue<int>() != 3) throw new InvalidOperationException("unsupported apiVersion");
            var payload = call["payload"] as JsonObject ?? [];
            JsonNode? data = call["method"]?.GetValue<string>() switch
            {
                "convertShareLinksToXrayJson" => ShareLinks.Convert(payload["text"]?.GetValue<string>() ?? ""),
                "runXray" => Run(JsonNode.Parse(payload["xrayJson"]!.GetValue<string>())!.AsObject()),
                "stopXray" => Stop(),
                "pingBatch" => Ping(payload),
                var method => throw new InvalidOperationException("unknown method " + method)
            };
            return new JsonObject { ["success"] = true, ["data"] = data }.ToJsonString();
        }
        catch (Exception error)
        {
            return new JsonObject { ["success"] = false, ["error"] = error.Message }.ToJsonString();
        }
    }

    static JsonNode? Run(JsonObject config)
    {
        var tags = config["outbounds"]!.AsArray().Select(outbound => outbound?["tag"]?.GetValue<string>()).ToHashSet();
        string? assets = config["env"]?["xray.location.asset"]?.GetValue<string>();
        foreach (var rule in config["routing"]?["rules"]?.AsArray() ?? [])
        {
            string? tag = rule?["outboundTag"]?.GetValue<string>();
            if (!tags.Contains(tag)) throw new InvalidOperationException($"routing: outbound \"{tag}\" not found");
            foreach (var (key, file) in new[] { ("ip", "geoip"), ("domain", "geosite") })
                if (rule![key] is JsonArray values && values.Any(value => value!.GetValue<string>().StartsWith(file + ":"))
                    && (assets is null || !File.Exists(Path.Combine(assets, file + ".dat"))))
                    throw new InvalidOperationException($"failed to load {file}.dat");
        }
        lock (Gate)
        {
            Stop();
            foreach (var inbound in config["inbounds"]!.AsArray().OfType<JsonObject>())
            {
                if (inbound["protocol"]?.GetValue<string>() == "tun") Tun = inbound;
                if (inbound["protocol"]?.GetValue<string>() != "socks") continue;
                var account = inbound["settings"]?["auth"]?.GetValue<string>() == "password" ? inbound["settings"]!["accounts"]![0] : null;
                Inbounds.Add(new Socks5Relay(new IPEndPoint(IPAddress.Parse(inbound["listen"]?.GetValue<string>() ?? "127.0.0.1"), inbound["port"]!.GetValue<int>()),
                    account?["user"]?.GetValue<string>(), account?["pass"]?.GetValue<string>()));
            }
        }
        return null;
    }

    static JsonNode? Stop()
    {
        lock (Gate)
        {
            Tun = null;
            Inbounds.ForEach(inbound => inbound.Dispose());
            Inbounds.Clear();
        }
        return null;
    }

    static JsonNode Ping(JsonObject payload)
    {
        var timeout = TimeSpan.FromSeconds(payload["timeout"]?.GetValue<int>() ?? 5);
        var checks = payload["configs"]!.AsArray()
            .Select(item => JsonNode.Parse(item!["xrayJson"]!.GetValue<string>())!["outbounds"]![0]!["settings"]!)
            .Select(settings => ConnectAsync(settings["address"]!.GetValue<string>(), settings["port"]!.GetValue<int>(), timeout))
            .ToArray();
        Task.WaitAll(checks);
        return new JsonObject
        {
            ["results"] = new JsonArray(checks.Select(check => (JsonNode)(check.Result is { } delay
                ? new JsonObject { ["success"] = true, ["delay"] = delay }
                : new JsonObject { ["success"] = false, ["error"] = "timeout" })).ToArray())
        };
    }

    /// <summary>Milliseconds until the TCP connection stood, or null when it failed in time.</summary>
    static async Task<int?> ConnectAsync(string address, int port, TimeSpan timeout)
    {
        using var client = new TcpClient();
        using var deadline = new CancellationTokenSource(timeout);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(address, port, deadline.Token);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException) { return null; }
    }
}
