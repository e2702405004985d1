/*
 * Drives an Xray core through the string-in, string-out Invoke hook that each subclass supplies.
 * Call wraps every request in a versioned JSON envelope and checks the reply's success flag before
 * returning its data. ReadNodesAsync turns subscription text into VpnNode entries, MeasureAsync
 * pings them in batches, Start hands BuildConfig's tun configuration to runXray, and Stop ends it.
 * VerifyInternetAsync races HTTPS probes after a connect and can require each probe socket to sit
 * on the tunnel address. Subclasses raise the stop and lost events and publish a management proxy
 * that other threads read.
 */
using System.Net;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace VeldeRia;

public abstract class VpnEngine
{
    /// <summary>
    /// Ipv4 and Ipv6 are the tunnel's own addresses: BuildConfig puts them in the desktop gateway,
    /// and ConnectViaWindowsTunnelAsync compares socket source addresses against them.
    /// </summary>
    public const string Ipv4 = "172.31.255.1";
    public const string Ipv6 = "fd32:ef78:4eda::1";
    /// <summary>
    /// TunnelDns is the resolver the tun interface advertises, and the first routing rule in
    /// BuildConfig matches traffic sent to it on port 53.
    /// </summary>
    public const string TunnelDns = "172.31.255.2";
    public const int Mtu = 1400;
    /// <summary>
    /// Each probe passes only on its exact status code. Redirects are disabled in
    /// VerifyInternetAsync, so a redirect response counts as a failure.
    /// </summary>
    private static readonly (Uri Url, HttpStatusCode Expected)[] ConnectivityChecks =
    [
        (new(VeldeRiaApi.Site, "api/v1/config"), HttpStatusCode.OK),
        (new("https://cp.cloudflare.com/generate_204"), HttpStatusCode.NoContent),
        (new("https://www.gstatic.com/generate_204"), HttpStatusCode.NoContent)
    ];

    public abstract string ActiveName { get; }
    public event Action<IWebProxy>? ManagementProxyChanged;
    public virtual event Action<string?>? ConnectionLost;
    public virtual event Action<string?>? ConnectionStopped;
    protected internal static Action<string>? ConnectivityDiagnostic { get; set; }
    private IWebProxy? managementProxy;

    /// <summary>
    /// The message is never null here, so both ConnectionStopped and ConnectionLost fire.
    /// </summary>
    protected void NotifyConnectionLost(string message) => NotifyConnectionStopped(message);
    /// <summary>
    /// ConnectionStopped always fires. ConnectionLost fires afterwards, and only when an error is
    /// given, so a normal stop raises a single event.
    /// </summary>
    protected void NotifyConnectionStopped(string? error = null)
    {
        ConnectionStopped?.Invoke(error);
        if (error is not null) ConnectionLost?.Invoke(error);
    }

    public abstract Task ConnectAsync(VpnNode node, CancellationToken ct);
    public abstract Task DisconnectAsync();
    protected abstract string Invoke(string request);
    public virtual IWebProxy? ManagementProxy => Volatile.Read(ref managementProxy);
    /// <summary>
    /// The volatile write comes before the event, so handlers that read ManagementProxy already see
    /// the new value, including from other threads.
    /// </summary>
    protected void SetManagementProxy(IWebProxy? proxy)
    {
        Volatile.Write(ref managementProxy, proxy);
        ManagementProxyChanged?.Invoke(proxy);
    }

    /// <summary>
    /// Conversion, protocol filtering and loopback filtering happen before routing assets load.
    /// Assets are fetched only once at least one node has survived, and the parsed routing object
    /// is shared by every returned node.
    /// </summary>
    public async Task<IReadOnlyList<VpnNode>> ReadNodesAsync(
        string text, CancellationToken ct, string? routingHeader = null)
    {
        var (payload, routing) = HappRouting.Parse(text, routingHeader);
        // Invoke is synchronous, so it runs on the thread pool. The token only stops the task from
        // starting; it does not abort a conversion already in progress.
        var result = await Task.Run(() => Call(Invoke, "convertShareLinksToXrayJson",
            new JsonObject { ["text"] = payload }), ct).ConfigureAwait(false);
        var nodes = new List<VpnNode>();
        if (result?["outbounds"] is JsonArray outbounds)
        {
            foreach (var raw in outbounds)
            {
                if (raw is not JsonObject item) continue;
                var protocol = item["protocol"]?.GetValue<string>();
                if (protocol is not "vless" and not "vmess" and not "trojan"
                    and not "shadowsocks" and not "hysteria") continue;
                var address = item["settings"]?["address"]?.GetValue<string>();
                // Outbounds whose address is localhost or a loopback IP are dropped. An outbound
                // with no address yields null, TryParse fails, and that outbound is kept.
                if (address == "localhost" || (IPAddress.TryParse(address, out var ip) && IPAddress.IsLoopback(ip)))
                    continue;
                var tag = item["tag"]?.GetValue<string>();
                // Outbounds without a non-blank tag are skipped silently, because the tag becomes
                // the node's name.
                if (!string.IsNullOrWhiteSpace(tag)) nodes.Add(new(tag, item) { Routing = routing });
            }
        }
        if (nodes.Count == 0) throw new VeldeRiaException("В подписке нет поддерживаемых серверов.");
        if (routing is not null) await routing.LoadAssetsAsync(RoutingDataDirectory, ct).ConfigureAwait(false);
        return nodes;
    }

    protected virtual string RoutingDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VeldeRia", "routing");

    /// <summary>
    /// Nodes are pinged five per call, so 12 nodes make calls of 5, 5 and 2. Results stay in input
    /// order: -1 for a failed ping, and null when success is reported without a delay. Cancellation
    /// is checked between batches, not during a call.
    /// </summary>
    public Task<int?[]> MeasureAsync(IReadOnlyList<VpnNode> nodes, CancellationToken ct) =>
        Task.Run(() =>
        {
            var result = new List<int?>(nodes.Count);
            foreach (var batch in nodes.Chunk(5))
            {
                ct.ThrowIfCancellationRequested();
                var configs = new JsonArray();
                foreach (var node in batch)
                    configs.Add(new JsonObject
                    {
                        ["xrayJson"] = new JsonObject
                        {
                            ["outbounds"] = new JsonArray(node.Outbound.DeepClone())
                        }.ToJsonString()
                    });
                var response = Call(Invoke, "pingBatch", new JsonObject
                {
                    ["configs"] = configs, ["timeout"] = 5, ["url"] = VeldeRiaApi.Site.AbsoluteUri
                });
                // A short or missing results array throws instead of padding, because a shortfall
                // would misalign every later result with its node.
                if (response?["results"] is not JsonArray items || items.Count != batch.Length)
                    throw new VeldeRiaException("Сервис проверки задержки вернул неполные данные.");
                result.AddRange(items.Select(item =>
                    item?["success"]?.GetValue<bool>() is true ? item["delay"]?.GetValue<int>() : -1));
            }
            ct.ThrowIfCancellationRequested();
            return result.ToArray();
        }, ct);

    protected static void Start(Func<string, string> invoke, VpnNode node, int? androidFd = null) =>
        Call(invoke, "runXray", new JsonObject
        {
            ["xrayJson"] = BuildConfig(node, androidFd).ToJsonString()
        });

    /// <summary>
    /// With no androidFd the service gets desktop-only gateway, routes, leak blocking and DNS. On
    /// Android the descriptor is passed through env under xray.tun.fd instead.
    /// </summary>
    protected static JsonObject BuildConfig(VpnNode node, int? androidFd = null)
    {
        var service = new JsonObject
        {
            ["name"] = "VeldeRia",
            ["mtu"] = Mtu
        };
        if (androidFd is null)
        {
            service["gateway"] = new JsonArray($"{Ipv4}/30", $"{Ipv6}/126");
            // Two /1 halves per address family together cover every address.
            service["autoSystemRoutingTable"] = new JsonArray(
                "0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1");
            service["autoSystemWfpBlockLeak"] = new JsonArray("dns", "misconfigtun");
            service["dns"] = new JsonArray(TunnelDns);
        }
        // The outbound is cloned so the node's stored JSON is never changed. Retagging it velderia
        // gives the DNS rule a fixed target whatever the subscription tag was.
        var clientOutbound = node.Outbound.DeepClone().AsObject();
        clientOutbound["tag"] = "velderia";
        // The first rule sends tun queries to TunnelDns port 53 into the dns outbound. The second
        // sends the resolver's own upstream queries through the VPN outbound, which is tagged
        // "velderia".
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "tun",
                ["protocol"] = "tun",
                ["sniffing"] = new JsonObject
                {
                    ["enabled"] = true, ["routeOnly"] = true,
                    ["destOverride"] = new JsonArray("http", "tls", "quic")
                },
                ["settings"] = service
            }),
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    "https://cloudflare-dns.com/dns-query",
                    "https://dns.google/dns-query"),
                ["tag"] = "tunnel-dns-queries"
            },
            ["routing"] = new JsonObject
            {
                ["rules"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "field", ["inboundTag"] = new JsonArray("tun"),
                        ["ip"] = new JsonArray(TunnelDns), ["port"] = "53",
                        ["outboundTag"] = "tunnel-dns"
                    },
                    new JsonObject
                    {
                        ["type"] = "field",
                        ["inboundTag"] = new JsonArray("tunnel-dns-queries"),
                        ["outboundTag"] = "velderia"
                    })
            },
            ["outbounds"] = new JsonArray(
                clientOutbound,
                new JsonObject
                {
                    ["protocol"] = "dns",
                    ["tag"] = "tunnel-dns"
                })
        };
        // The env object is attached only if it gained an entry, so a desktop config without
        // routing assets has no env key.
        JsonObject environment = new();
        if (androidFd is { } descriptor)
            environment["xray.tun.fd"] = descriptor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var routing = node.Routing;
        if (routing is not null)
        {
            // Routing is applied before the OpenFlux and application-socks steps, so the rule loop
            // further down also sees any rules Apply added.
            routing.Apply(config);
            if (routing.AssetDirectory is { } assets) environment["xray.location.asset"] = assets;
        }
        if (environment.Count > 0) config["env"] = environment;
        if (node.NativeOpenFlux)
        {
            // GeoIP lookup must not wait for the DNS tunnel/carrier handshake.
            config["dns"]!["servers"] = new JsonArray(
                new JsonObject { ["address"] = "tcp://1.1.1.1:53", ["timeoutMs"] = 10000 },
                new JsonObject { ["address"] = "tcp://8.8.8.8:53", ["timeoutMs"] = 10000 });
            config["dns"]!["queryStrategy"] = "UseIPv4";
            config["dns"]!["enableParallelQuery"] = true;
            config["dns"]!["serveStale"] = true;
            config["dns"]!["serveExpiredTTL"] = 60;
        }
        // The carrier outbound is appended, and the client's stream settings are set to dial
        // through it.
        if (node.FluxSocks is { } fluxSocks)
        {
            config["outbounds"]!.AsArray().Add(fluxSocks.DeepClone());
            var streamSettings = clientOutbound["streamSettings"] as JsonObject ?? [];
            // A JsonNode can have only one parent. A streamSettings object taken from
            // clientOutbound is already attached, so it is cloned before being reassigned, while a
            // fresh empty object is used as is.
            clientOutbound["streamSettings"] = streamSettings.Parent is null ? streamSettings : streamSettings.DeepClone();
            // This reads the settings back so SetCarrier edits the object that is now attached to
            // clientOutbound.
            streamSettings = clientOutbound["streamSettings"]!.AsObject();
            SetCarrier(streamSettings);
            // OpenFlux stores one carrier in both halves of an XHTTP packet-up
            // download. Every nested object needs the same dialer route.
            foreach (var nested in new JsonNode?[]
                     { streamSettings["xhttpSettings"]?["downloadSettings"],
                       streamSettings["xhttpSettings"]?["extra"]?["downloadSettings"] })
                if (nested is JsonObject downloadSettings) SetCarrier(downloadSettings);
        }
        // The extra inbound is added, and every rule that matches the tun inbound is widened to
        // the application inbound tag, so its traffic follows the same routing.
        if (node.ApplicationSocks is { } applicationSocks)
        {
            config["inbounds"]!.AsArray().Add(applicationSocks.DeepClone());
            foreach (var rule in config["routing"]!["rules"]!.AsArray())
                if (rule?["inboundTag"] is JsonArray inboundTags && inboundTags.Any(tag => tag?.GetValue<string>() == "tun"))
                    inboundTags.Add("application");
        }
        return config;
    }

    private static void SetCarrier(JsonObject stream)
    {
        // A missing sockopt, or one that is not an object, is replaced, so dialerProxy can always
        // be set.
        if (stream["sockopt"] is not JsonObject)
            stream["sockopt"] = new JsonObject();
        stream["sockopt"]!["dialerProxy"] = "openflux-carrier";
    }

    /// <summary>
    /// All probes run concurrently. The first one to pass cancels the rest and returns. If every
    /// probe fails, it throws unless the caller cancelled, in which case OperationCanceledException
    /// is thrown instead.
    /// </summary>
    protected static async Task VerifyInternetAsync(CancellationToken ct,
        bool verifyWindowsRoute = false, IWebProxy? proxy = null)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = proxy is not null,
            Proxy = proxy,
            AllowAutoRedirect = false
        };
        if (verifyWindowsRoute) handler.ConnectCallback = ConnectViaWindowsTunnelAsync;
        // The nine-second timeout applies to each probe request separately.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(9) };
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var checks = ConnectivityChecks.Select(check => CheckAsync(client, check.Url, check.Expected, pending.Token)).ToList();
        while (checks.Count > 0)
        {
            var passed = await Task.WhenAny(checks).ConfigureAwait(false);
            checks.Remove(passed);
            // CheckAsync turns HTTP and cancellation errors into false, so awaiting the finished
            // task here does not throw for those.
            if (await passed.ConfigureAwait(false))
            {
                pending.Cancel();
                // Observe every child after sibling teardown. Otherwise a
                // racing handshake which loses after WhenAny returns can fault
                // unobserved, and the finalizer reports it well after we have
                // correctly fallen through to the next node.
                await Task.WhenAll(checks).ConfigureAwait(false);
                // Caller cancellation wins even after a probe has passed.
                ct.ThrowIfCancellationRequested();
                return;
            }
        }
        ct.ThrowIfCancellationRequested();
        throw new VeldeRiaException(
            "Проверка доступа через VPN не прошла. Туннель отключён. Попробуйте другой сервер.");
    }

    /// <summary>
    /// Opens the probe's TCP connection directly and accepts it only if the local address is one of
    /// the tunnel addresses. Otherwise the request fails and that probe counts as not passed.
    /// </summary>
    private static async ValueTask<System.IO.Stream> ConnectViaWindowsTunnelAsync(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
            IPAddress source = ((IPEndPoint)socket.LocalEndPoint!).Address;
            // A dual-mode socket can report an IPv4 source as IPv4-mapped IPv6, and it has to be
            // unwrapped before comparing with Ipv4.
            if (source.IsIPv4MappedToIPv6) source = source.MapToIPv4();
            ConnectivityDiagnostic?.Invoke($"socket {context.DnsEndPoint.Host}: " + (source.Equals(IPAddress.Parse(Ipv4)) || source.Equals(IPAddress.Parse(Ipv6)) ? "tun" : "outside-tun"));
            if (!source.Equals(IPAddress.Parse(Ipv4)) && !source.Equals(IPAddress.Parse(Ipv6)))
                throw new IOException("Windows selected an interface outside the VPN.");
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // Once the NetworkStream exists it owns the socket; before that, any failure has to
            // dispose the socket here.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only response headers are awaited, because the status code is all that is checked.
    /// Exceptions other than HTTP and cancellation errors still propagate.
    /// </summary>
    private static async Task<bool> CheckAsync(HttpClient client, Uri url, HttpStatusCode expected, CancellationToken ct)
    {
        try
        {
            using var response = await client.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            ConnectivityDiagnostic?.Invoke($"https {url.Host}: {(int)response.StatusCode}");
            return response.StatusCode == expected;
        }
        catch (HttpRequestException exception)
        {
            ConnectivityDiagnostic?.Invoke($"https {url.Host}: {exception.HttpRequestError}/{exception.InnerException?.GetType().Name}");
            return false;
        }
        catch (OperationCanceledException)
        {
            ConnectivityDiagnostic?.Invoke($"https {url.Host}: timeout-or-cancel");
            return false;
        }
    }

    protected static void Stop(Func<string, string> invoke) => Call(invoke, "stopXray", new JsonObject());

    /// <summary>
    /// Wraps the payload as apiVersion 3 with the method name. Anything other than a literal true
    /// success flag becomes a VeldeRiaException with a message picked by method. For runXray the
    /// geoip/geosite check comes before the routing check, so an error mentioning both is reported
    /// as missing routing databases.
    /// </summary>
    private static JsonNode? Call(Func<string, string> invoke, string method,
        JsonObject? payload)
    {
        var request = new JsonObject
        {
            ["apiVersion"] = 3, ["method"] = method, ["payload"] = payload
        }.ToJsonString();
        var response = JsonNode.Parse(invoke(request));
        if (response?["success"]?.GetValue<bool>() != true)
        {
            var error = response?["error"]?.ToString() ?? "";
            throw new VeldeRiaException(method switch
            {
                "runXray" when error.Contains("geoip", StringComparison.OrdinalIgnoreCase) ||
                    error.Contains("geosite", StringComparison.OrdinalIgnoreCase)
                    => "Не удалось загрузить базы маршрутизации подписки. Обновите список серверов.",
                "runXray" when error.Contains("routing", StringComparison.OrdinalIgnoreCase) =>
                    "Xray не смог применить правила маршрутизации подписки.",
                "runXray" => "Не удалось запустить VPN. Проверьте, доступен ли сетевой адаптер.",
                "stopXray" => "Не удалось остановить VPN.",
                "pingBatch" => "Не удалось проверить задержку. Отключите VPN и повторите.",
                _ => "Не удалось прочитать VPN-профили подписки."
            });
        }
        // The response is non-null here, since a null reply fails the success check above.
        return response["data"];
    }
}
