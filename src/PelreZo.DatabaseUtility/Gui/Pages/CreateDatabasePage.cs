/*
 * Gives the page for creating a database through DatabaseInitializationService. A single
 * connection with MySql defaults is used for both the connection test and creation. Unlike the
 * other pages, TestConnection also sets _busy itself, so creation is blocked while a test runs.
 * During creation, progress goes to OperationService. A confirmation with the Recreate and Cancel
 * actions is shown when the service supplies a message.
 */
using Microsoft.AspNetCore.Components;
using PelreZo.DatabaseUtility.Gui.Components;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Pages;

/// <summary>Creates and initializes a PelreZo database.</summary>
public partial class CreateDatabasePage : BasePage
{
    [Inject]
    private OperationService Operations { get; set; } = null!;

    [Inject]
    private DatabaseConnectionService ConnectionService { get; set; } = null!;

    [Inject]
    private DatabaseInitializationService InitializationService { get; set; } = null!;

    private readonly ConnectionInfo _connection = new()
    {
        DbType = "MySql",
        Database = "PelreZo",
        Port = 3306
    };

    private ConnectionCard? _card;
    private bool _busy;

    private async Task TestConnection()
    {
        if (_busy)
            return;

        // Claimed for the test too, so a create click during the await returns at OnAction's
        // check.
        _busy = true;
        var result = await ConnectionService.TestAsync(_connection);
        // The result picks a success or connection-failed title, while the other pages use one
        // fixed title.
        Operations.ShowMessage(result.IsSuccess ? "Titles.Success" : "Titles.ConnectionFailed", result.Message);
        _busy = false;
    }

    protected override async Task OnAction()
    {
        if (_busy)
            return;

        // Set before progress starts so that later tests and clicks return early until the finally
        // block runs.
        _busy = true;
        Operations.BeginProgress("Titles.CreatingDatabase", "Messages.PreparingDatabaseSetup");
        try
        {
            var result = await InitializationService.CreateDatabaseAsync(_connection, async (step, percent) =>
            {
                Operations.UpdateProgress(step, percent);
                await Task.Yield();
            },
            message => Operations.ConfirmAsync(
                "Titles.DatabaseExists",
                message,
                "Actions.Recreate",
                "Actions.Cancel"));
            // The same keys label the outcome whether the service returns a failure or throws, as
            // in the catch below.
            Operations.ShowResult(result.IsSuccess ? "Titles.Success" : "Titles.CreateDatabaseFailed", result.Message, result.IsSuccess);
        }
        catch (Exception ex)
        {
            Operations.ShowResult("Titles.CreateDatabaseFailed", ex.Message, false);
        }
        finally
        {
            _busy = false;
        }
    }
}
