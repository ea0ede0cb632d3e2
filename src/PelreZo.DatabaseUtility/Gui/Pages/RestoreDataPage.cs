/*
 * Restores a backup file into a database chosen on this page. The page holds the restore path and
 * one destination ConnectionInfo, and it passes that object to a ConnectionCard, which edits it in
 * place. A test button checks the destination. OnAction checks that the file exists, then runs the
 * restore while reporting progress and asking for confirmation through OperationService. The _busy
 * flag blocks the test and a second restore while one is running.
 */
using PelreZo.DatabaseUtility.Gui.Components;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.DatabaseUtility.Gui.Pages;

/// <summary>
/// Local restore operation
/// </summary>
[Route("/restore")]
public class RestoreDataPage : BasePage
{
    [Inject] private OperationService Operations { get; set; } = null!;

    [Inject] private IFileDialogService FileDialogs { get; set; } = null!;

    [Inject] private DatabaseConnectionService ConnectionService { get; set; } = null!;

    [Inject] private DatabaseRestoreService RestoreService { get; set; } = null!;

    private string _restorePath = string.Empty;
    private bool _busy;
    /// <summary>
    /// This object is shared with the ConnectionCard below, so whatever the user types there is
    /// what gets tested and restored into.
    /// </summary>
    private readonly ConnectionInfo _destination = new()
    {
        DbType = "MySql",
        Database = "PelreZo",
        Port = 3306
    };

    private async Task TestDestination()
    {
        // The test is ignored while a restore is running.
        if (_busy)
            return;

        var result = await ConnectionService.TestAsync(_destination);
        Operations.ShowMessage("Titles.ConnectionTest", result.Message);
    }

    protected override async Task OnAction()
    {
        if (_busy)
            return;

        // The path must name a file that exists on disk, so blank or stale paths fail here before
        // any progress is shown.
        if (string.IsNullOrWhiteSpace(_restorePath) || !File.Exists(_restorePath))
        {
            Operations.ShowMessage("Titles.RestoreValidation", LocalizationService.Tr(
                "Errors.RestoreFileNotFound"));
            return;
        }

        _busy = true;
        Operations.BeginProgress("Titles.RestoringDatabase", "Messages.PreparingRestore");

        try
        {
            var result = await RestoreService.RestoreAsync(
                _restorePath,
                _destination,
                async (step, percent) =>
                {
                    Operations.UpdateProgress(step, percent);
                    await Task.Yield();
                },
                message => Operations.ConfirmAsync(
                    "Titles.DestinationContainsData",
                    message,
                    "Actions.Overwrite",
                    "Actions.Abort"));
            Operations.ShowResult(result.IsSuccess ? "Titles.RestoreComplete" : "Titles.RestoreFailed", result.Message,
                result.IsSuccess);
        }
        catch (Exception ex)
        {
            // An exception is shown as a failed restore rather than propagating.
            Operations.ShowResult("Titles.RestoreFailed", ex.Message, false);
        }
        finally
        {
            // The flag is cleared whether the restore succeeds, fails or throws.
            _busy = false;
        }
    }

    /// <summary>
    /// Renders the restore file picker followed by the destination connection card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "page vertical");

        builder.OpenComponent<FileComponent>(2);
        builder.AddComponentParameter(3, "Title", "Fields.RestoreFile");
        builder.AddComponentParameter(4, "Subtitle", "Pages.Restore.FileHelp");
        builder.AddComponentParameter(5, "IsSaveDialog", false);
        builder.AddComponentParameter(6, "Value", _restorePath);
        // The file picker reports the chosen path back through this callback.
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _restorePath = value));
        builder.CloseComponent();

        builder.OpenComponent<ConnectionCard>(8);
        builder.AddComponentParameter(9, "Connection", _destination);
        builder.AddComponentParameter(10, "Title", "Pages.Restore.Destination.Title");
        builder.AddComponentParameter(11, "Subtitle", "Pages.Restore.Destination.Subtitle");
        // AllowSqlite is left at its default of true, and the destination flag makes the card's
        // Browse button open a save dialog.
        builder.AddComponentParameter(12, "IsDestination", true);
        builder.CloseComponent();

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestDestination));
        builder.AddContent(17, LocalizationService.Tr("Actions.TestConnection"));
        builder.CloseElement();

        builder.CloseElement();
    }
}
