/*
 * Screen item that carries raw PNG image bytes.
 */
namespace VeldeRia;

public sealed record QrImage(byte[] Png) : ScreenItem;
