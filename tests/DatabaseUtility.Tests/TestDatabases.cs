/*
 * Builds connection settings for the test servers from environment settings, with unique database
 * names or SQLite paths so tests do not share state. It also creates databases through the
 * program's own service, runs single statements, and reads whole tables for comparison. English
 * texts are loaded once, before any test runs, so tests can assert on English messages.
 */
using System.Runtime.CompilerServices;
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Tests;

/// <summary>Connections to the test servers that tests/run.sh starts, named by the PELREZO_TEST_* settings.</summary>
internal static class TestDatabases
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, so translations are ready before any
    /// test touches LocalizationService.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadTexts() => LocalizationService.Initialize("en");

    public static ConnectionInfo Sqlite(string path) => new() { DbType = "Sqlite", SqlitePath = path };

    /// <summary>
    /// Only "MySql" uses the MySql port; every other type gets the PostgreSQL port.
    /// </summary>
    public static ConnectionInfo Server(string dbType, string database) => new()
    {
        DbType = dbType,
        Server = Setting("PELREZO_TEST_SERVER"),
        Port = int.Parse(Setting(dbType == "MySql" ? "PELREZO_TEST_MYSQL_PORT" : "PELREZO_TEST_POSTGRES_PORT")),
        Database = database,
        Username = Setting("PELREZO_TEST_USER"),
        Password = Setting("PELREZO_TEST_PASSWORD")
    };

    /// <summary>A connection to a new database or SQLite file that no other test uses.</summary>
    public static ConnectionInfo New(string dbType)
    {
        // Twelve hex digits behind a lowercase letter prefix make a name that is valid unquoted on
        // both servers and unlikely to repeat, for example pelrezo_3f9a0c1b2d4e.
        var name = "pelrezo_" + Guid.NewGuid().ToString("N")[..12];
        return dbType == "Sqlite" ? Sqlite(Path.Combine(Path.GetTempPath(), name + ".sqlite")) : Server(dbType, name);
    }

    /// <summary>Creates a new PelreZo database through the program's service.</summary>
    public static async Task<ConnectionInfo> CreateAsync(string dbType)
    {
        var connection = New(dbType);
        // The callback confirms any question, so the create always goes ahead.
        var result = await new DatabaseInitializationService().CreateDatabaseAsync(connection, NoProgress, _ => Task.FromResult(true));
        Assert.True(result.IsSuccess, result.Message);
        return connection;
    }

    public static Task NoProgress(string step, int percent) => Task.CompletedTask;

    public static async Task<object?> ScalarAsync(ConnectionInfo connection, string sql)
    {
        // Each call opens and disposes its own connection, so statements such as INSERT or SET
        // GLOBAL can also be run; their scalar result is just returned.
        await using var db = DatabaseConnectionService.CreateConnection(connection);
        await db.OpenAsync();
        return await DatabaseMigrationService.ScalarAsync(db, sql);
    }

    /// <summary>Reads every row of a table, ordered by its first column.</summary>
    public static async Task<List<object[]>> RowsAsync(ConnectionInfo connection, string table)
    {
        await using var db = DatabaseConnectionService.CreateConnection(connection);
        await db.OpenAsync();
        await using var command = db.CreateCommand();
        // ORDER BY 1 makes the row order the same on every backend, so lists read from different
        // databases can be compared row by row.
        command.CommandText = $"SELECT * FROM {table} ORDER BY 1;";
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// A missing setting fails loudly with its name rather than connecting with an empty value.
    /// </summary>
    private static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run tests/run.sh");
}
