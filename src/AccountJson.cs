/*
 * Reads fields from System.Text.Json elements without throwing. Part looks a property up only on
 * objects and otherwise returns a default element. Text, Flag and Number build on Part, so a
 * missing or mistyped field gives null or false instead of an exception.
 */
namespace VeldeRia;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

static class AccountJson
{
    internal static JsonElement Part(this JsonElement value,string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key,out var found)
            ? found : default;
    internal static string? Text(this JsonElement value,string key) =>
        Part(value,key).ValueKind switch {
            JsonValueKind.String => Part(value,key).GetString(),
            JsonValueKind.Number => Part(value,key).GetRawText(), _ => null };
    internal static bool Flag(this JsonElement value,string key) =>
        Part(value,key).ValueKind == JsonValueKind.True;
    internal static IEnumerable<JsonElement> Rows(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray()
            : Array.Empty<JsonElement>();
    /// <summary>
    /// Text returns numbers as raw JSON text, so both "2.5" and 2.5 parse here. The Number style
    /// allows no exponent, so 1e3 yields null.
    /// </summary>
    internal static decimal? Number(this JsonElement value,string key) =>
        decimal.TryParse(value.Text(key),NumberStyles.Number,
                CultureInfo.InvariantCulture,out var result) ? result : null;
}
