/*
 * Describes a selectable list of server rows as a screen item. Each row derives its display
 * strings from its name, transport, connection state and latency, treating flag emoji in the name
 * specially.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldeRia;

public sealed record ServerRow(
    string Name,
    string Transport,
    bool Connected,
    int? Latency)
{
    /// <summary>
    /// Drops every regional-indicator rune (U+1F1E6–U+1F1FF), so a flag-prefixed name keeps only
    /// its text, then trims.
    /// </summary>
    public string DisplayName => string.Concat(Name.EnumerateRunes()
        .Where(rune => rune.Value is < 0x1F1E6 or > 0x1F1FF)
        .Select(rune => rune.ToString()))
        .Trim();

    public string CountryCode
    {
        get
        {
            var flag = Name.EnumerateRunes().Where(rune => rune.Value is >= 0x1F1E6 and <= 0x1F1FF).Take(2).ToArray();
            if (flag.Length == 2)
            {
                // Maps each indicator to a letter: U+1F1F5 gives 'P' and U+1F1F1 gives 'L', so
                // that pair yields "PL".
                return new string(flag.Select(rune => (char)('A' + rune.Value - 0x1F1E6)).ToArray());
            }

            if (Name.Contains("Польша", StringComparison.OrdinalIgnoreCase)) return "PL";
            if (Name.Contains("Швеция", StringComparison.OrdinalIgnoreCase)) return "SE";
            if (Name.Contains("Нидерланды", StringComparison.OrdinalIgnoreCase)) return "NL";
            if (Name.Contains("Лучшее", StringComparison.OrdinalIgnoreCase)) return "EU";
            return "VPN";
        }
    }

    public string Detail => Connected ? $"{Transport} · Подключён" : Transport;
    /// <summary>
    /// A non-negative latency shows milliseconds, null gives no label, and a negative value shows
    /// the no-response text.
    /// </summary>
    public string? LatencyLabel => Latency is >= 0 ? $"{Latency} мс" : Latency is null ? null : "Нет ответа";
}

public sealed record ServerList(
    string Id,
    IReadOnlyList<ServerRow> Rows,
    int InitialIndex,
    Action<int>? SelectionChanged = null) : ScreenItem;
