/*
 * Declares asynchronous open and save file dialogs that take a title, a starting folder and named
 * extension filters, and return the chosen paths.
 */
namespace PelreZo.DatabaseUtility.Gui.Services;

/// <summary>Native dialogs for choosing files.</summary>
public interface IFileDialogService
{
    Task<string[]?> ShowOpenFileDialogAsync(string title, bool multiSelect, string? defaultPath,
        (string Name, string[] Extensions)[] filters);

    Task<string?> ShowSaveFileDialogAsync(string title, string defaultFileName, string? defaultPath,
        (string Name, string[] Extensions)[] filters);
}
