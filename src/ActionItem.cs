/*
 * Screen item pairing display text with a delegate to run and optional flags.
 */
using System;

namespace VeldeRia;

public sealed record ActionItem(
    string Text,
    Action Run,
    bool Primary = false,
    string? Section = null,
    bool IsExternal = false) : ScreenItem;
