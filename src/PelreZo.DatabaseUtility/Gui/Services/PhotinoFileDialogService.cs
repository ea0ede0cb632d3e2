/*
 * Forwards both dialog calls to a Photino window that has to be handed over through SetWindow
 * first. Until a window is set, both dialogs return null without showing anything.
 */
using Photino.NET;

namespace PelreZo.DatabaseUtility.Gui.Services;

/// <summary>Shows Photino's file dialogs on the window given to <see cref="SetWindow"/>.</summary>
public sealed class PhotinoFileDialogService : IFileDialogService
{
    private PhotinoWindow? _window;

    public void SetWindow(PhotinoWindow window) => _window = window;

    public async Task<string[]?> ShowOpenFileDialogAsync(string title, bool multiSelect, string? defaultPath,
        (string Name, string[] Extensions)[] filters) =>
        _window == null ? null : await _window.ShowOpenFileAsync(title, defaultPath, multiSelect, filters);

    /// <summary>
    /// The save dialog takes one starting path, so the folder and the file name are joined here; a
    /// null folder leaves just the file name.
    /// </summary>
    public async Task<string?> ShowSaveFileDialogAsync(string title, string defaultFileName, string? defaultPath,
        (string Name, string[] Extensions)[] filters) =>
        _window == null ? null : await _window.ShowSaveFileAsync(title, Path.Combine(defaultPath ?? string.Empty, defaultFileName), filters);
}
