/*
 * Gives the page for backing up a MySql database to a single file. Connection fields start with
 * defaults, and the backup path defaults to a dated file in the user's Documents folder.
 * TestSource only reports a connection check. OnAction validates the path, then runs BackupAsync
 * while progress reports go to OperationService. The _busy flag keeps a new test or backup from
 * starting while a backup runs.
 */
using Microsoft.AspNetCore.Components;
using PelreZo.DatabaseUtility.Gui.Components;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Pages;

/// <summary>Backs up an existing PelreZo database.</summary>
public partial class BackupDataPage : BasePage
{
    [Inject]
    private OperationService Operations { get; set; } = null!;

    [Inject]
    private IFileDialogService FileDialogs { get; set; } = null!;

    [Inject]
    private DatabaseConnectionService ConnectionService { get; set; } = null!;

    [Inject]
    private DatabaseBackupService BackupService { get; set; } = null!;

    private readonly ConnectionInfo _source = new()
    {
        DbType = "MySql",
        Database = "PelreZo",
        Port = 3306
    };

    /// <summary>
    /// The yyMMdd format adds six digits to the name, two each for year, month and day, taken from
    /// local time when the page is created.
    /// </summary>
    private string _backupPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        $"PelreZo-Backup-{DateTime.Now:yyMMdd}.sqlite");

    private bool _busy;

    private async Task TestSource()
    {
        // TestSource never sets _busy itself, so a test only checks whether a backup is already
        // running.
        if (_busy)
            return;

        var result = await ConnectionService.TestAsync(_source);
        Operations.ShowMessage("Titles.ConnectionTest", result.Message);
    }

    protected override async Task OnAction()
    {
        if (_busy)
            return;

        // A blank or whitespace-only path is rejected before _busy is set or progress is shown, so
        // nothing needs to be reset.
        if (string.IsNullOrWhiteSpace(_backupPath))
        {
            Operations.ShowMessage("Titles.Backup", LocalizationService.Tr("Errors.BackupPathRequired"));
            return;
        }

        // The flag is set before the first await, so a second click during the backup returns at
        // the check above.
        _busy = true;
        Operations.BeginProgress("Titles.BackingUpDatabase", "Messages.PreparingBackup");
        try
        {
            var result = await BackupService.BackupAsync(_source, _backupPath, async (step, percent) =>
            {
                Operations.UpdateProgress(step, percent);
                // Yielding makes each progress callback finish asynchronously, which gives other
                // queued work a turn between backup steps.
                await Task.Yield();
            });
            Operations.ShowResult(result.IsSuccess ? "Titles.BackupComplete" : "Titles.BackupFailed", result.Message, result.IsSuccess);
        }
        catch (Exception ex)
        {
            Operations.ShowResult("Titles.BackupFailed", ex.Message, false);
        }
        finally
        {
            // Runs after both the result and the exception path, so the page accepts a new action
            // again.
            _busy = false;
        }
    }
}
