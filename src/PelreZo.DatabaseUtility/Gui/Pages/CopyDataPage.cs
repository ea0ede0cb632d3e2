/*
 * Gives the page for copying data from a source database into a destination database. Both
 * connections start with the same MySql defaults, and each can be checked on its own. OnAction
 * runs MigrateAsync with two callbacks. One sends progress to OperationService. The other asks the
 * user to confirm when the migration supplies a message. The _busy flag blocks tests and a second
 * copy while a copy runs.
 */
using Microsoft.AspNetCore.Components;
using PelreZo.DatabaseUtility.Gui.Components;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Pages;

/// <summary>Copies data from one database into another.</summary>
public partial class CopyDataPage : BasePage
{
    [Inject]
    private OperationService Operations { get; set; } = null!;

    [Inject]
    private DatabaseConnectionService ConnectionService { get; set; } = null!;

    [Inject]
    private DatabaseMigrationService MigrationService { get; set; } = null!;

    private readonly ConnectionInfo _source = new()
    {
        DbType = "MySql",
        Database = "PelreZo",
        Port = 3306
    };

    private readonly ConnectionInfo _destination = new()
    {
        DbType = "MySql",
        Database = "PelreZo",
        Port = 3306
    };

    private bool _busy;

    private async Task TestSource()
    {
        // The test methods only read _busy, so they never block each other or a copy that starts
        // afterward.
        if (_busy)
            return;

        var result = await ConnectionService.TestAsync(_source);
        Operations.ShowMessage("Titles.ConnectionTest", result.Message);
    }

    private async Task TestDestination()
    {
        if (_busy)
            return;

        var result = await ConnectionService.TestAsync(_destination);
        Operations.ShowMessage("Titles.ConnectionTest", result.Message);
    }

    protected override async Task OnAction()
    {
        if (_busy)
            return;

        // Set before any await so repeated clicks during the copy are ignored.
        _busy = true;
        Operations.BeginProgress("Titles.CopyingDatabase", "Messages.PreparingCopy");
        try
        {
            var result = await MigrationService.MigrateAsync(_source, _destination, async (step, percent) =>
            {
                Operations.UpdateProgress(step, percent);
                // Yielding keeps each progress report from finishing synchronously inside the
                // migration loop.
                await Task.Yield();
            },
            message => Operations.ConfirmAsync(
                "Titles.DestinationContainsData",
                message,
                "Actions.Overwrite",
                "Actions.Abort"));
            // The success flag picks both the title key and the result state that ShowResult
            // displays.
            Operations.ShowResult(result.IsSuccess ? "Titles.CopyComplete" : "Titles.CopyFailed", result.Message, result.IsSuccess);
        }
        catch (Exception ex)
        {
            // An exception from the migration or a callback is shown as a failed copy with its
            // message.
            Operations.ShowResult("Titles.CopyFailed", ex.Message, false);
        }
        finally
        {
            _busy = false;
        }
    }
}
