/*
 * Checks that every backend can connect and that translation fills in arguments and falls back to
 * the key itself.
 */
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Tests;

public class ConnectionTests
{
    [Theory]
    [InlineData("Sqlite")]
    [InlineData("MySql")]
    [InlineData("Postgres")]
    public async Task TestAsyncConnects(string dbType)
    {
        // The server backends connect to their built-in databases, while SQLite gets a fresh path
        // no other test uses.
        var connection = dbType switch
        {
            "MySql" => TestDatabases.Server(dbType, "mysql"),
            "Postgres" => TestDatabases.Server(dbType, "postgres"),
            _ => TestDatabases.New(dbType)
        };

        var result = await new DatabaseConnectionService().TestAsync(connection);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal("The connection works.", result.Message);
    }

    [Fact]
    public void TrFormatsArgumentsAndKeepsKeysWithoutTranslation()
    {
        // The table name fills the placeholder in the English text, and an unknown key comes back
        // unchanged.
        Assert.Equal("Copying users...", LocalizationService.Tr("Progress.CopyingTable", "users"));
        Assert.Equal("No.Such.Key", LocalizationService.Tr("No.Such.Key"));
    }
}
