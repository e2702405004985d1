using System;
using System.Collections.Generic;

namespace VeldeRia;

/// <summary>
/// Platform-supplied rendering of the screens that <see cref="AccountFlow"/> builds.
/// </summary>
public interface IAccountView
{
    /// <summary>Replaces the current screen with the title, optional subtitle and items.</summary>
    void Render(string title, string? subtitle, IReadOnlyList<ScreenItem> items);

    /// <summary>Shows a status line under the screen; errors are marked as such.</summary>
    void SetStatus(string text, bool isError);

    /// <summary>Shows or hides the busy state, optionally offering to cancel it.</summary>
    void SetBusy(bool busy, bool allowCancel = false);

    /// <summary>Replaces the navigation entries; an empty list hides the navigation.</summary>
    void SetNavigation(IReadOnlyList<ActionItem> items);

    /// <summary>Marks the navigation entry with this title as the current one.</summary>
    void SetActiveNavigation(string title);

    /// <summary>Returns the text entered in the field with this id, empty if none.</summary>
    string Read(string id);

    /// <summary>Returns the zero-based entry picked in the choice or server list with this id.</summary>
    int SelectedIndex(string id);

    /// <summary>Opens the link outside the application.</summary>
    void Open(Uri url);

    /// <summary>Hands the link to the platform's share sheet.</summary>
    void Share(Uri url);

    /// <summary>Puts the text on the clipboard.</summary>
    void CopyText(string text);

    /// <summary>Runs the action on the view's thread.</summary>
    void Dispatch(Action action);

    /// <summary>True when the platform has a share sheet for <see cref="Share"/>.</summary>
    bool SupportsNativeShare { get; }
}
