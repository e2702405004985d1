// Stand-in for the bundled OpenFlux carrier executable, which can't be had on this machine. It reads
// the client's one JSON request line from standard input, refuses one that is not a client's or has
// no secret, relays SOCKS5 on "listen" for the given user and password, prints {"ready":true}, and
// exits when standard input closes.
using System.Net;
using System.Text.Json.Nodes;
using Xray;

var request = JsonNode.Parse(Console.ReadLine() ?? "null") as JsonObject;
if (request?["role"]?.GetValue<string>() != "client" || string.IsNullOrEmpty(request["secret"]?.GetValue<string>()))
{
    Console.WriteLine("""{"ready":false,"error":"not a client request with a secret"}""");
    return 2;
}
using var relay = new Socks5Relay(IPEndPoint.Parse(request["listen"]!.GetValue<string>()),
    request["username"]?.GetValue<string>(), request["password"]?.GetValue<string>());
Console.WriteLine("""{"ready":true}""");
while (Console.ReadLine() is not null) { }
return 0;
