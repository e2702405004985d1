/*
 * Checks how HappRouting and VpnEngine.BuildConfig turn routing data from a subscription into an
 * Xray configuration. The routing can come from a header or from a line in the body, and it can
 * also be switched off. ConfigProbe gives the tests access to the protected config builder without
 * starting an engine. The tests compare the rules derived from the profile, the outbound tags with
 * their protocols, and the DNS server list. The built-in profile applies when the subscription
 * supplies no routing.
 */
using System.Text;
using System.Text.Json.Nodes;
using VeldeRia;

namespace VeldeRia.Tests;

public class RoutingTests
{
    static readonly JsonObject Outbound = new()
    {
        ["tag"] = "🇵🇱 Польша", ["protocol"] = "vless",
        ["settings"] = new JsonObject { ["address"] = "vpn-service.example", ["port"] = 443 }
    };

    static string Encode(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Passes the header through even when it is null, then builds a full config for one Polish
    /// node. The outbound is cloned so that Outbound itself is never changed.
    /// </summary>
    static JsonObject Build(string text, string? header)
    {
        var (_, routing) = HappRouting.Parse(text, header!);
        return ConfigProbe.Build(new VpnNode("🇵🇱 Польша", Outbound.DeepClone().AsObject()) { Routing = routing });
    }

    static string[] Rules(JsonObject config) => config["routing"]!["rules"]!.AsArray()
        .Select(rule => rule!.ToJsonString()).ToArray();

    static string[] Outbounds(JsonObject config) => config["outbounds"]!.AsArray()
        .Select(outbound => $"{outbound!["tag"]}:{outbound["protocol"]}").ToArray();

    [Fact]
    public void SubscriptionProfileBecomesTunRulesOutboundsAndResolvers()
    {
        var profile = """
            {"BlockSites":["domain:ads.example"],"DirectIp":["192.168.0.0/16"],"DirectSites":["domain:ru"],
             "ProxySites":["geosite:youtube"],"RemoteDNSType":"DOH","RemoteDNSDomain":"https://dns.example/dns-query",
             "DomesticDNSType":"DOU","DomesticDNSIP":"10.1.1.1"}
            """;
        var config = Build("vless://id@vpn-service.example:443#a", "happ://routing/onadd/" + Encode(profile));

        // The first two rules are skipped. Each profile list becomes one tun rule, in the order
        // block, direct IP, direct sites and proxy sites.
        Assert.Equal(new[]
        {
            """{"type":"field","inboundTag":["tun"],"domain":["domain:ads.example"],"outboundTag":"block"}""",
            """{"type":"field","inboundTag":["tun"],"ip":["192.168.0.0/16"],"outboundTag":"direct"}""",
            """{"type":"field","inboundTag":["tun"],"domain":["domain:ru"],"outboundTag":"direct"}""",
            """{"type":"field","inboundTag":["tun"],"domain":["geosite:youtube"],"outboundTag":"velderia"}"""
        }, Rules(config)[2..]);
        // The block outbound is present here because the profile has block rules. Without any, as
        // in the built-in case, it is left out.
        Assert.Equal(new[] { "velderia:vless", "tunnel-dns:dns", "block:blackhole", "direct:freedom" }, Outbounds(config));
        // The remote DoH server comes first. The domestic resolver is limited to the domains in
        // DirectSites.
        Assert.Equal("""["https://dns.example/dns-query",{"address":"10.1.1.1","domains":["domain:ru"]}]""",
            config["dns"]!["servers"]!.ToJsonString());
    }

    [Fact]
    public void BuiltInProfileAppliesWhenSubscriptionHasNone()
    {
        var config = Build("vless://id@vpn-service.example:443#a", null);

        Assert.Contains(Rules(config), rule => rule.Contains("\"192.168.0.0/16\"") && rule.Contains("\"direct\""));
        Assert.Equal(new[] { "velderia:vless", "tunnel-dns:dns", "direct:freedom" }, Outbounds(config));
        // With no subscription routing, the built-in profile sends local networks direct and
        // resolves through Cloudflare DoH.
        Assert.Equal("""["https://cloudflare-dns.com/dns-query"]""", config["dns"]!["servers"]!.ToJsonString());
    }

    [Fact]
    public void RoutingLineIsTakenFromTheBodyAndOffDisablesRouting()
    {
        var body = "vless://id@vpn-service.example:443#a\nhapp://routing/add/" + Encode("""{"BlockIp":["10.0.0.0/8"]}""");
        // With no header, the body is base64-decoded and the routing line is taken out of it, so
        // the subscription text that comes back is only the vless line.
        var (subscription, routing) = HappRouting.Parse(Convert.ToBase64String(Encoding.UTF8.GetBytes(body)), null!);

        Assert.Equal("vless://id@vpn-service.example:443#a", subscription);
        var config = ConfigProbe.Build(new VpnNode("a", Outbound.DeepClone().AsObject()) { Routing = routing });
        Assert.Contains(Rules(config), rule => rule.Contains("\"10.0.0.0/8\"") && rule.Contains("\"block\""));

        var (_, off) = HappRouting.Parse(body, "happ://routing/off");
        Assert.Null(off);
        // With routing off, only the two rules the engine always adds are left.
        Assert.Equal(2, Rules(Build(body, "happ://routing/off")).Length);
    }
}

/// <summary>
/// Makes the protected BuildConfig callable. The other members are stubs, and none of them connect
/// or call the engine.
/// </summary>
sealed class ConfigProbe : VpnEngine
{
    public static JsonObject Build(VpnNode node) => BuildConfig(node);
    public override string ActiveName => null!;
    public override Task ConnectAsync(VpnNode node, CancellationToken ct) => Task.CompletedTask;
    public override Task DisconnectAsync() => Task.CompletedTask;
    protected override string Invoke(string request) => throw new NotSupportedException();
}
