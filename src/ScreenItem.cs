namespace VeldeRia;

/// <summary>
/// One element of a screen that AccountFlow hands to <see cref="IAccountView.Render"/>.
/// </summary>
public abstract record ScreenItem;
