// Part of the Xray core stand-in: share links (vless, vmess, trojan, ss, hysteria2) to outbounds in
// the form that the client reads: a tag, the protocol, settings with address and port, and the
// stream settings of the link's transport.
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Xray;

static class ShareLinks
{
    public static JsonObject Convert(string text)
    {
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            try { text = Base64(text); } catch (FormatException) { }
        }
        var outbounds = new JsonArray();
        foreach (var line in text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0))
        {
            try
            {
                if (Outbound(line) is { } outbound) outbounds.Add(outbound);
            }
            catch (Exception error) when (error is FormatException or UriFormatException or InvalidOperationException) { }
        }
        return new JsonObject { ["outbounds"] = outbounds };
    }

    static JsonObject? Outbound(string link)
    {
        int schemeEnd = link.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return null;
        string scheme = link[..schemeEnd].ToLowerInvariant();
        if (scheme == "vmess") return Vmess(JsonNode.Parse(Base64(link[(schemeEnd + 3)..]))!.AsObject());
        if (scheme == "ss" && !link.Contains('@'))
        {
            // The legacy form encodes "method:password@host:port" as a whole.
            int hash = link.IndexOf('#');
            string body = hash < 0 ? link[(schemeEnd + 3)..] : link[(schemeEnd + 3)..hash];
            link = "ss://" + Base64(body) + (hash < 0 ? "" : link[hash..]);
        }
        var uri = new Uri(link);
        var query = HttpUtility.ParseQueryString(uri.Query);
        string user = Uri.UnescapeDataString(uri.UserInfo);
        var settings = new JsonObject { ["address"] = uri.Host.Trim('[', ']'), ["port"] = uri.Port };
        JsonObject? stream = Stream(query["type"] ?? "tcp", query["security"] ?? "none", query);
        string protocol;
        switch (scheme)
        {
            case "vless":
                protocol = "vless";
                settings["id"] = user;
                settings["encryption"] = query["encryption"] ?? "none";
                if (query["flow"] is { } flow) settings["flow"] = flow;
                break;
            case "trojan":
                protocol = "trojan";
                settings["password"] = user;
                break;
            case "ss":
                protocol = "shadowsocks";
                if (!user.Contains(':')) user = Base64(user);
                settings["method"] = user[..user.IndexOf(':')];
                settings["password"] = user[(user.IndexOf(':') + 1)..];
                stream = null;
                break;
            case "hysteria2" or "hy2":
                protocol = "hysteria";
                settings["version"] = 2;
                settings["password"] = user;
                stream = Stream("hysteria", "tls", query);
                break;
            default:
                return null;
        }
        var outbound = new JsonObject
        {
            ["tag"] = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            ["protocol"] = protocol,
            ["settings"] = settings
        };
        if (stream is not null) outbound["streamSettings"] = stream;
        return outbound;
    }

    static JsonObject Vmess(JsonObject link)
    {
        var query = new System.Collections.Specialized.NameValueCollection
        {
            ["path"] = link["path"]?.ToString(), ["host"] = link["host"]?.ToString(),
            ["sni"] = link["sni"]?.ToString(), ["serviceName"] = link["path"]?.ToString()
        };
        return new JsonObject
        {
            ["tag"] = link["ps"]?.ToString(),
            ["protocol"] = "vmess",
            ["settings"] = new JsonObject
            {
                ["address"] = link["add"]?.ToString(),
                ["port"] = int.Parse(link["port"]!.ToString()),
                ["id"] = link["id"]?.ToString(),
                ["security"] = link["scy"]?.ToString() ?? "auto"
            },
            ["streamSettings"] = Stream(link["net"]?.ToString() ?? "tcp", link["tls"]?.ToString() is { Length: > 0 } tls ? tls : "none", query)
        };
    }

    static JsonObject Stream(string network, string security, System.Collections.Specialized.NameValueCollection query)
    {
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        if (security == "tls") stream["tlsSettings"] = new JsonObject { ["serverName"] = query["sni"] };
        if (security == "reality")
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = query["sni"], ["publicKey"] = query["pbk"], ["shortId"] = query["sid"], ["fingerprint"] = query["fp"]
            };
        switch (network)
        {
            case "ws":
                stream["wsSettings"] = new JsonObject { ["path"] = query["path"], ["host"] = query["host"] };
                break;
            case "grpc":
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = query["serviceName"] };
                break;
            case "xhttp":
                stream["xhttpSettings"] = new JsonObject { ["path"] = query["path"], ["host"] = query["host"], ["mode"] = query["mode"] ?? "auto" };
                break;
        }
        return stream;
    }

    /// <summary>Standard or URL-safe base64, padded or not.</summary>
    static string Base64(string text)
    {
        text = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(System.Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '=')));
    }
}
