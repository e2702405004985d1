/*
 * Holds a server-issued OpenFlux profile as a deep copy of the given JSON, so later edits by the
 * caller do not reach it. Its expires_at string is parsed on every access.
 */
namespace VeldeRia;

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class OpenFluxProfile
{
    public OpenFluxProfile(JsonObject data) { Data = data.DeepClone().AsObject(); }
    public JsonObject Data { get; }
    public DateTimeOffset ExpiresAt => TryExpiry(out var value)
        ? value : throw new FormatException("Invalid OpenFlux profile expiry.");
    /// <summary>
    /// Needs more than one minute left, so a profile that expires in 30 seconds already counts as
    /// invalid.
    /// </summary>
    public bool IsValid => TryExpiry(out var value) &&
        value > DateTimeOffset.UtcNow.AddMinutes(1);

    private bool TryExpiry(out DateTimeOffset expiry)
    {
        expiry = default;
        return Data["expires_at"] is JsonValue value &&
               value.TryGetValue(out string? text) &&
               DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out expiry);
    }
}
