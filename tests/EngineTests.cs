using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using VeldeRia.Cli;

namespace VeldeRia.Tests;

public class EngineTests
{
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ShareLinksOfEachKindBecomeNodes()
    {
        var vmess = Base64("""{"v":"2","ps":"🇸🇪 Швеция","add":"se.example","port":"8443","id":"b831381d","net":"grpc","path":"svc","tls":"tls"}""");
        var links = string.Join('\n',
            "vless://b831381d@pl.example:443?type=ws&security=tls&path=%2Fws&sni=pl.example#%F0%9F%87%B5%F0%9F%87%B1%20%D0%9F%D0%BE%D0%BB%D1%8C%D1%88%D0%B0",
            "vmess://" + vmess,
            "trojan://secret@nl.example:443?security=tls#🇳🇱 Нидерланды",
            "ss://" + Base64("aes-256-gcm:secret") + "@de.example:8388#🇩🇪 Германия",
            "hysteria2://secret@fi.example:443?sni=fi.example#🇫🇮 Финляндия",
            "vless://b831381d@127.0.0.1:443#loopback",
            "wireguard://key@wg.example:51820#unsupported");

        var nodes = await new XrayEngine().ReadNodesAsync(Base64(links), CancellationToken.None);

        Assert.Equal(new[] { "🇵🇱 Польша", "🇸🇪 Швеция", "🇳🇱 Нидерланды", "🇩🇪 Германия", "🇫🇮 Финляндия" }, nodes.Select(node => node.Name));
        Assert.Equal(new[] { "VLESS / WS", "VMESS / GRPC", "TROJAN / TCP", "SHADOWSOCKS", "HYSTERIA" }, nodes.Select(node => node.Transport));
        Assert.Equal(new[] { "pl.example", "se.example", "nl.example", "de.example", "fi.example" },
            nodes.Select(node => node.Outbound["settings"]!["address"]!.GetValue<string>()));
        Assert.Equal("PL", new ServerRow(nodes[0].Name, nodes[0].Transport, false, null).CountryCode);

        var error = await Assert.ThrowsAsync<VeldeRiaException>(() => new XrayEngine().ReadNodesAsync(
            "vless://b831381d@localhost:443#local\nwireguard://key@wg.example:51820#w", CancellationToken.None));
        Assert.Equal("В подписке нет поддерживаемых серверов.", error.Message);
    }

    [Fact]
    public async Task LatencyComesBackInNodeOrderAcrossBatches()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int open = ((IPEndPoint)listener.LocalEndpoint).Port;
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int shut = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var nodes = Enumerable.Range(0, 7).Select(index => new VpnNode("node" + index, new JsonObject
        {
            ["tag"] = "node" + index, ["protocol"] = "vless",
            ["settings"] = new JsonObject { ["address"] = "127.0.0.1", ["port"] = index == 5 ? shut : open }
        })).ToArray();

        var delays = await new XrayEngine().MeasureAsync(nodes, CancellationToken.None);

        Assert.Equal(7, delays.Length);
        Assert.Equal(-1, delays[5]);
        Assert.All(delays.Where((_, index) => index != 5), delay => Assert.True(delay >= 0));
        Assert.Equal("Нет ответа", new ServerRow("node5", "VLESS", false, delays[5]).LatencyLabel);
    }
}
