/*
 * Creates the schema on each backend and checks the existing-database question. When the question
 * is declined, the data is kept; when it is confirmed, the database is rebuilt empty. A missing
 * database name is rejected with its own message.
 */
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Tests;

public class CreateDatabaseTests
{
    [Theory]
    [InlineData("Sqlite")]
    [InlineData("MySql")]
    [InlineData("Postgres")]
    public async Task CreatesTheSchemaAndRecreatesOnlyWhenConfirmed(string dbType)
    {
        var service = new DatabaseInitializationService();
        var connection = await TestDatabases.CreateAsync(dbType);
        Assert.Equal(0L, Convert.ToInt64(await TestDatabases.ScalarAsync(connection, "SELECT COUNT(*) FROM users")));
        // This settings row is the marker: it survives a declined recreate and is gone after a
        // confirmed one.
        await TestDatabases.ScalarAsync(connection, "INSERT INTO settings (name, value) VALUES ('theme', 'dark')");

        string? question = null;
        // The callback saves the question and answers false, because a non-null message makes the
        // comparison with null false.
        var declined = await service.CreateDatabaseAsync(connection, TestDatabases.NoProgress,
            message => Task.FromResult((question = message) == null));

        Assert.False(declined.IsSuccess);
        Assert.Equal("Cancelled: the existing database was left as it was.", declined.Message);
        Assert.Contains("exists already", question);
        Assert.Equal(1L, Convert.ToInt64(await TestDatabases.ScalarAsync(connection, "SELECT COUNT(*) FROM settings")));

        var recreated = await service.CreateDatabaseAsync(connection, TestDatabases.NoProgress, _ => Task.FromResult(true));

        Assert.True(recreated.IsSuccess, recreated.Message);
        Assert.Equal(0L, Convert.ToInt64(await TestDatabases.ScalarAsync(connection, "SELECT COUNT(*) FROM settings")));
    }

    [Fact]
    public async Task MissingFieldGivesItsMessage()
    {
        // A record copy with an empty database name, so the field check fails before anything is
        // created.
        var connection = TestDatabases.New("MySql") with { Database = "" };

        var result = await new DatabaseInitializationService().CreateDatabaseAsync(connection, TestDatabases.NoProgress,
            _ => Task.FromResult(true));

        Assert.False(result.IsSuccess);
        Assert.Equal("Enter the name of the database.", result.Message);
    }
}
