/*
 * Shows a card with a text box and a browse button for a SQLite file path, and supports two-way
 * binding through Value and ValueChanged. Each keystroke and each file chosen in a dialog goes
 * through SetValue. SetValue stores the path locally and then tells the parent. IsSaveDialog
 * decides whether browsing opens a save dialog or an open dialog, and either one starts in the
 * folder of the current path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Components;

/// <summary>
/// Card for entering the path of a SQLite file, typed or chosen in a file dialog.
/// </summary>
public class FileComponent : ComponentBase
{
    [Inject] private IFileDialogService FileDialogs { get; set; } = null!;

    /// <summary>
    /// Each instance gets its own element id, so two file cards on one page never share an id; the
    /// "N" format gives 32 hex digits with no dashes.
    /// </summary>
    private readonly string _pathId = $"file-path-{Guid.NewGuid():N}";

    /// <summary>Gets or sets the title translation key.</summary>
    [Parameter] public string Title { get; set; } = string.Empty;

    /// <summary>Gets or sets the subtitle translation key.</summary>
    [Parameter] public string Subtitle { get; set; } = string.Empty;

    /// <summary>Gets or sets the file path.</summary>
    [Parameter] public string Value { get; set; } = string.Empty;

    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Gets or sets whether browsing asks for a file to write rather than one to read.</summary>
    [Parameter] public bool IsSaveDialog { get; set; } = true;

    /// <summary>
    /// Title and Title-style parameters are translation keys, so they are translated here before
    /// they are passed to the dialog.
    /// </summary>
    private static string Tr(string key) => LocalizationService.Tr(key);

    /// <summary>
    /// Value is set before the callback runs, so the next render shows the new path even when the
    /// parent does not bind Value back.
    /// </summary>
    private Task SetValue(string? value)
    {
        // A null from the input or the dialog becomes an empty string, so Value is never null.
        Value = value ?? string.Empty;
        return ValueChanged.InvokeAsync(Value);
    }

    private async Task BrowsePath()
    {
        var filters = new[]
        {
            ("SQLite database", new[] { "*.sqlite" })
        };

        // There is no start folder when the path is blank. A relative path is resolved against the
        // working directory first, so "data/x.sqlite" opens in the data folder under it.
        var folder = string.IsNullOrWhiteSpace(Value) ? null : Path.GetDirectoryName(Path.GetFullPath(Value));
        string? selected;
        if (IsSaveDialog)
        {
            // The save dialog is prefilled with the file name of the current path; an empty Value
            // gives an empty name.
            selected = await FileDialogs.ShowSaveFileDialogAsync(Tr(Title), Path.GetFileName(Value), folder, filters);
        }
        else
        {
            // Passing false allows only one file to be picked; a null result leaves selected null.
            var selections = await FileDialogs.ShowOpenFileDialogAsync(Tr(Title), false, folder, filters);
            selected = selections?.FirstOrDefault();
        }

        // A cancelled dialog or an empty choice keeps the current path.
        if (!string.IsNullOrWhiteSpace(selected))
            await SetValue(selected);
    }

    /// <summary>
    /// The sequence numbers are constants tied to each call's position, which Blazor's render
    /// diffing relies on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CardComponent>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "Subtitle", Subtitle);
        builder.AddComponentParameter(3, "Icon", "fas fa-file");
        // The input is passed as the card's Body fragment, so CardComponent decides where it
        // appears inside the card.
        builder.AddComponentParameter(4, "Body", (RenderFragment)RenderPathInput);
        builder.CloseComponent();
    }

    private void RenderPathInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "path-input");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", _pathId);
        builder.AddAttribute(4, "class", "input");
        builder.AddAttribute(5, "value", Value);
        builder.AddAttribute(6, "placeholder", Tr("Placeholders.SqlitePath"));
        // The handler runs on every keystroke (oninput rather than onchange), so the parent always
        // holds what is typed.
        builder.AddAttribute(7, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetValue(args.Value?.ToString())));
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "button browse");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "title", Tr("Actions.Browse"));
        // The callback is created with this as receiver, so the component renders again after the
        // dialog finishes and the new Value is shown.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowsePath));
        builder.AddMarkupContent(13, "<i class=\"fas fa-folder-open\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }
}
