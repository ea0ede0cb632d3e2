/*
 * Renders the main layout with the Create page as its body and drives it like a user would. It
 * sets inputs, clicks buttons and waits for the dialog that the layout shows. The create and test
 * actions run asynchronously, so every check waits for the dialog title instead of reading it at
 * once.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using PelreZo.DatabaseUtility.Gui;
using PelreZo.DatabaseUtility.Gui.Pages;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Tests;

/// <summary>The Create page inside the layout, with the services Program registers.</summary>
public class UiTests : BunitContext
{
    private readonly IRenderedComponent<MainLayout> _layout;

    public UiTests()
    {
        Services.AddSingleton<IFileDialogService, PhotinoFileDialogService>();
        Services.AddSingleton<OperationService>();
        Services.AddSingleton<DatabaseConnectionService>();
        Services.AddSingleton<DatabaseInitializationService>();
        // The page is passed as the layout's Body fragment, so the dialog the layout draws over it
        // can be found through _layout.
        _layout = Render<MainLayout>(p => p.Add(l => l.Body, b =>
        {
            b.OpenComponent<CreateDatabasePage>(0);
            b.CloseComponent();
        }));
    }

    private void WaitForDialog(string title) =>
        _layout.WaitForAssertion(() => Assert.Equal(title, _layout.Find(".dialog h2").TextContent), TimeSpan.FromSeconds(20));

    [Fact]
    public async Task ActionButtonCreatesASqliteDatabaseAndAsksBeforeRecreating()
    {
        var path = TestDatabases.New("Sqlite").SqlitePath;
        _layout.Find("select").Change("Sqlite");
        _layout.Find("input[id^=db-path]").Input(path);

        // The first create runs on a new path, so no question is asked and success is shown.
        _layout.Find("footer button").Click();

        WaitForDialog("Success");
        Assert.Contains(path, _layout.Find(".dialog-message").TextContent);
        Assert.Equal(0L, Convert.ToInt64(await TestDatabases.ScalarAsync(TestDatabases.Sqlite(path), "SELECT COUNT(*) FROM users")));
        // The dialog is closed, so the next wait sees a new dialog rather than the old one.
        _layout.Find(".dialog button").Click();

        _layout.Find("footer button").Click();

        WaitForDialog("The database exists");
        // The second dialog button declines the recreate, which ends in the failure dialog.
        _layout.FindAll(".dialog button")[1].Click();
        WaitForDialog("The database could not be created");
    }

    [Fact]
    public void TestButtonShowsTheConnectionError()
    {
        // With the form left at its defaults, testing the connection reports the missing server
        // field.
        _layout.Find(".page button").Click();

        WaitForDialog("Connection failed");
        Assert.Equal("Enter the server.", _layout.Find(".dialog-message").TextContent);
    }
}
