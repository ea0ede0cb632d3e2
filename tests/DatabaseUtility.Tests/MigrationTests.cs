/*
 * Copies, backs up and restores PelreZo databases across SQLite, PostgreSQL and MariaDB, then
 * compares the rows table by table. The copy helper answers the overwrite question with its
 * confirm flag, so one test can cover both the declined and the confirmed path. Each test creates
 * its own databases.
 */
using PelreZo.DatabaseUtility.Models;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Tests;

/// <summary>Copy, backup and restore; one class, so that nothing else bulk-loads into MariaDB while local_infile is off.</summary>
public class MigrationTests
{
    private readonly DatabaseMigrationService _migration = new();

    /// <summary>A SQLite PelreZo database with rows of every column kind, NULLs and characters COPY escapes.</summary>
    private static async Task<ConnectionInfo> SeedAsync()
    {
        var seed = await TestDatabases.CreateAsync("Sqlite");
        // The rows cover text, NULL, booleans, timestamps (one with a fractional second) and
        // blobs. One name holds a quote, a tab and a backslash, which text formats must escape.
        await TestDatabases.ScalarAsync(seed, """
            INSERT INTO settings (name, value) VALUES ('theme', 'dark'), ('empty', NULL);
            INSERT INTO users (id, name, is_active, created_at, picture) VALUES
                (1, 'Ann', 1, '2024-05-06 07:08:09', X'00FF10'),
                (2, 'O''Brien' || char(9) || 'back\slash', 0, '2023-12-31 23:59:59.5', NULL);
            """);
        return seed;
    }

    private static async Task AssertSameRowsAsync(ConnectionInfo expected, ConnectionInfo actual)
    {
        // Only these two tables are compared; the rows of each are read in first-column order on
        // both sides.
        foreach (var table in new[] { "settings", "users" })
            Assert.Equal(await TestDatabases.RowsAsync(expected, table), await TestDatabases.RowsAsync(actual, table));
    }

    /// <summary>
    /// The callback answers every overwrite question with confirm; true by default.
    /// </summary>
    private Task<MigrationResult> CopyAsync(ConnectionInfo source, ConnectionInfo destination, bool confirm = true) =>
        _migration.MigrateAsync(source, destination, TestDatabases.NoProgress, _ => Task.FromResult(confirm));

    [Fact]
    public async Task CopiesEveryColumnKindIntoPostgresMariaDbAndSqlite()
    {
        var seed = await SeedAsync();
        var postgres = await TestDatabases.CreateAsync("Postgres");
        var mariaDb = await TestDatabases.CreateAsync("MySql");
        // This SQLite destination is only a path, not a created database, so the last copy also
        // checks writing into a file that does not exist yet.
        var sqlite = TestDatabases.New("Sqlite");

        // Each hop reads from the previous destination, so a value changed anywhere in the chain
        // shows up in the final comparison with the seed.
        var intoPostgres = await CopyAsync(seed, postgres);
        var intoMariaDb = await CopyAsync(postgres, mariaDb);
        var intoSqlite = await CopyAsync(mariaDb, sqlite);

        Assert.True(intoPostgres.IsSuccess, intoPostgres.Message);
        Assert.True(intoMariaDb.IsSuccess, intoMariaDb.Message);
        Assert.True(intoSqlite.IsSuccess, intoSqlite.Message);
        // 4 rows of 2 tables: the 2 settings rows plus the 2 users rows of the seed.
        Assert.Equal("4 rows of 2 tables were copied.", intoSqlite.Message);
        await AssertSameRowsAsync(seed, sqlite);
    }

    [Fact]
    public async Task BacksUpAServerAndRestoresIntoMariaDbTurningOnLocalInfile()
    {
        var seed = await SeedAsync();
        var postgres = await TestDatabases.CreateAsync("Postgres");
        Assert.True((await CopyAsync(seed, postgres)).IsSuccess);
        var backupFile = Path.ChangeExtension(TestDatabases.New("Sqlite").SqlitePath, ".sqlite");

        var backupService = new DatabaseBackupService();
        // The second backup writes to the file the first one created, so the result checked is a
        // backup over an existing file.
        await backupService.BackupAsync(postgres, backupFile, TestDatabases.NoProgress);
        var backup = await backupService.BackupAsync(postgres, backupFile, TestDatabases.NoProgress);

        Assert.True(backup.IsSuccess, backup.Message);
        await AssertSameRowsAsync(seed, TestDatabases.Sqlite(backupFile));

        var mariaDb = await TestDatabases.CreateAsync("MySql");
        // local_infile is switched off first, so the restore has to turn it on itself; the check
        // after the restore expects 1.
        await TestDatabases.ScalarAsync(mariaDb, "SET GLOBAL local_infile = 0");

        var restore = await new DatabaseRestoreService().RestoreAsync(backupFile, mariaDb, TestDatabases.NoProgress,
            _ => Task.FromResult(true));

        Assert.True(restore.IsSuccess, restore.Message);
        Assert.Equal(1L, Convert.ToInt64(await TestDatabases.ScalarAsync(mariaDb, "SELECT @@GLOBAL.local_infile")));
        // The restored rows are compared with the PostgreSQL data the backup came from.
        await AssertSameRowsAsync(postgres, mariaDb);
    }

    [Fact]
    public async Task OverwritesADestinationWithDataOnlyWhenConfirmed()
    {
        var seed = await SeedAsync();
        var destination = TestDatabases.New("Sqlite");
        Assert.True((await CopyAsync(seed, destination)).IsSuccess);
        // The destination now differs from the seed (1 user instead of 2), so an unwanted
        // overwrite would show.
        await TestDatabases.ScalarAsync(destination, "DELETE FROM users WHERE id = 2");

        var declined = await CopyAsync(seed, destination, confirm: false);

        Assert.False(declined.IsSuccess);
        Assert.Equal("Aborted: the destination was left as it was.", declined.Message);
        // Declining leaves the single remaining user row untouched.
        Assert.Single(await TestDatabases.RowsAsync(destination, "users"));

        var confirmed = await CopyAsync(seed, destination);

        Assert.True(confirmed.IsSuccess, confirmed.Message);
        await AssertSameRowsAsync(seed, destination);
    }

    [Fact]
    public async Task RefusesABackupWithoutDataAndAMissingSourceFile()
    {
        var empty = await TestDatabases.CreateAsync("Sqlite");
        var missing = TestDatabases.New("Sqlite");

        // The source is a freshly created database with the schema but no rows, which the restore
        // refuses.
        var restore = await new DatabaseRestoreService().RestoreAsync(empty.SqlitePath, TestDatabases.New("Sqlite"),
            TestDatabases.NoProgress, _ => Task.FromResult(true));
        // The source path was never created, so the copy stops on the missing file.
        var copy = await CopyAsync(missing, TestDatabases.New("Sqlite"));

        Assert.Equal("The backup file holds no data.", restore.Message);
        Assert.Equal($"The SQLite file {missing.SqlitePath} does not exist.", copy.Message);
    }
}
