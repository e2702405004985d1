/*
 * Holds one named VPN endpoint as a JSON outbound with optional extra settings, and derives a
 * display label for its transport.
 */
using System;
using System.Text.Json.Nodes;

namespace VeldeRia;

public sealed record VpnNode(string Name, JsonObject Outbound)
{
    internal HappRouting? Routing { get; init; }
    public OpenFluxProfile? OpenFlux { get; init; }
    internal JsonObject? FluxSocks { get; init; }
    internal JsonObject? ApplicationSocks { get; init; }
    internal bool NativeOpenFlux { get; init; }

    public string Transport
    {
        get
        {
            // An OpenFlux profile replaces the label taken from the outbound.
            if (OpenFlux is not null)
                return "OpenFlux · Ограниченные сети";

            var protocol = Outbound["protocol"]?.GetValue<string>()?.ToUpperInvariant() ?? "";
            var network = Outbound["streamSettings"]?["network"]?.GetValue<string>();
            // Appends the network only when it differs from the protocol, e.g. vless with ws gives
            // "VLESS / WS".
            return !string.IsNullOrWhiteSpace(network) &&
                   !string.Equals(network, protocol, StringComparison.OrdinalIgnoreCase)
                ? $"{protocol} / {network.ToUpperInvariant()}"
                : protocol;
        }
    }
}
