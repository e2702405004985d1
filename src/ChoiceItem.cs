/*
 * Screen item offering a labelled pick among option strings, starting at InitialIndex.
 */
using System.Collections.Generic;

namespace VeldeRia;

public sealed record ChoiceItem(
    string Id,
    string Label,
    IReadOnlyList<string> Options,
    int InitialIndex = 0) : ScreenItem;
