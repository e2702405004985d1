namespace VeldeRia;

/// <summary>
/// Detail and Highlighted default to null and false when omitted.
/// </summary>
public sealed record InfoCard(
    string Title,
    string Value,
    string? Detail = null,
    bool Highlighted = false) : ScreenItem;
