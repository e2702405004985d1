using System.Collections.Generic;

namespace VeldeRia;

/// <summary>
/// Cards shown side by side. Highlighted defaults to false when omitted.
/// </summary>
public sealed record InfoGrid(
    IReadOnlyList<InfoCard> Cards,
    bool Highlighted = false) : ScreenItem;
