/*
 * A screen item carrying one heading line's text.
 */
namespace VeldeRia;

public sealed record Heading(string Text) : ScreenItem;
