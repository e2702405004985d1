/*
 * A screen item carrying a block of body text.
 */
namespace VeldeRia;

public sealed record Paragraph(string Text) : ScreenItem;
