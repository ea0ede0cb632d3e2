/*
 * Restores a SQLite backup file into a destination database by treating the file as a migration
 * source. RestoreAsync checks the path and the destination's connection fields, lets the first
 * matching compatibility handler prepare the destination, confirms the backup holds at least one
 * row, and then hands the copy to DatabaseMigrationService. Progress goes to the caller's
 * callback: a fixed 3 for validation, then the migration's own 0–100 scale mapped into 6–100. Each
 * failed check returns a localized RestoreResult.Failure.
 */
using PelreZo.DatabaseUtility.Models;
using Microsoft.Data.Sqlite;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class DatabaseRestoreService
{
    private readonly DatabaseMigrationService _migrationService = new();

    public async Task<RestoreResult> RestoreAsync(
        string restoreFilePath,
        ConnectionInfo destination,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmReplace)
    {
        if (string.IsNullOrWhiteSpace(restoreFilePath))
            return RestoreResult.Failure(LocalizationService.Tr("Errors.RestoreFileRequired"));

        // Resolved to an absolute path so the existence check, the error message and the SQLite
        // source all refer to the same file.
        string sourceFile = Path.GetFullPath(restoreFilePath);
        if (!File.Exists(sourceFile))
            return RestoreResult.Failure(LocalizationService.Tr("Errors.BackupFileNotFound", sourceFile));

        string? destinationValidation = ValidateDestination(destination);
        if (destinationValidation != null)
            return RestoreResult.Failure(destinationValidation);
        // Runs only after field validation passes, and a non-null message from the handler stops
        // the restore before the backup is read.
        string? destinationCompatibilityMessage = await EnsureDestinationCompatibilityAsync(destination, reportProgress);
        if (destinationCompatibilityMessage != null)
        {
            return RestoreResult.Failure(destinationCompatibilityMessage);
        }

        var source = new ConnectionInfo
        {
            DbType = "Sqlite",
            SqlitePath = sourceFile
        };

        await reportProgress(LocalizationService.Tr("Progress.ValidatingBackupFile"), 3);
        // An empty or unreadable backup is rejected here, before the migration starts.
        if (!await SqliteBackupHasDataAsync(sourceFile))
            return RestoreResult.Failure(LocalizationService.Tr("Errors.BackupFileContainsNoData"));

        // confirmReplace is passed through unchanged, and the progress lambda rescales each
        // migration percentage so it never drops below the 3 already reported.
        MigrationResult migrationResult = await _migrationService.MigrateAsync(
            source,
            destination,
            async (step, pct) => await reportProgress(step, ScalePercent(pct, 6, 100)),
            confirmReplace);

        if (!migrationResult.IsSuccess)
            return RestoreResult.Failure(LocalizationService.Tr("Errors.RestoreFailedWithMessage", migrationResult.Message));

        return RestoreResult.Success(LocalizationService.Tr("Messages.RestoreCompletedSuccessfully"));
    }

    /// <summary>
    /// Maps a 0–100 inner percentage into outerStart..outerEnd; for example, inner 50 with 6..100
    /// gives 6 + round(94 * 0.5) = 6 + 47 = 53.
    /// </summary>
    private static int ScalePercent(int inner, int outerStart, int outerEnd)
    {
        return outerStart + (int)Math.Round((outerEnd - outerStart) * (inner / 100d));
    }

    /// <summary>
    /// Returns the first missing-field message, or null. SQLite (matched case-insensitively) needs
    /// only a path, and every other type needs a server, a positive port, a database, a username
    /// and a password.
    /// </summary>
    private static string? ValidateDestination(ConnectionInfo destination)
    {
        if (string.IsNullOrWhiteSpace(destination.DbType))
            return LocalizationService.Tr("Errors.DestinationDbTypeRequired");

        if (string.Equals(destination.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(destination.SqlitePath))
                return LocalizationService.Tr("Errors.DestinationSqlitePathRequired");
            return null;
        }

        if (string.IsNullOrWhiteSpace(destination.Server))
            return LocalizationService.Tr("Errors.DestinationServerRequired");
        if (destination.Port <= 0)
            return LocalizationService.Tr("Errors.DestinationPortRequired");
        if (string.IsNullOrWhiteSpace(destination.Database))
            return LocalizationService.Tr("Errors.DestinationDatabaseNameRequired");
        if (string.IsNullOrWhiteSpace(destination.Username))
            return LocalizationService.Tr("Errors.DestinationUsernameRequired");
        if (string.IsNullOrWhiteSpace(destination.Password))
            return LocalizationService.Tr("Errors.DestinationPasswordRequired");

        return null;
    }

    /// <summary>
    /// Opens the file read-only and returns true as soon as any user table yields a row. No tables,
    /// all tables empty, or any exception while opening or querying gives false.
    /// </summary>
    private static async Task<bool> SqliteBackupHasDataAsync(string sqlitePath)
    {
        try
        {
            var tableNames = new List<string>();

            await using var connection = new SqliteConnection($"Data Source={sqlitePath};Mode=ReadOnly;");
            await connection.OpenAsync();

            await using (var tablesCmd = connection.CreateCommand())
            {
                // The NOT LIKE filter leaves out SQLite's internal tables, so a file with only
                // those counts as having no tables.
                tablesCmd.CommandText = """
                    SELECT name
                    FROM sqlite_master
                    WHERE type = 'table'
                      AND name NOT LIKE 'sqlite_%';
                    """;

                await using var reader = await tablesCmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    tableNames.Add(reader.GetString(0));
            }

            if (tableNames.Count == 0)
                return false;

            foreach (string tableName in tableNames)
            {
                // Doubling embedded double quotes keeps a name such as a"b a valid quoted
                // identifier.
                string escapedTableName = tableName.Replace("\"", "\"\"");
                await using var rowCmd = connection.CreateCommand();
                rowCmd.CommandText = $"SELECT 1 FROM \"{escapedTableName}\" LIMIT 1;";

                object? scalar = await rowCmd.ExecuteScalarAsync();
                if (scalar != null && scalar != DBNull.Value)
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the first registered handler that accepts this destination. With none, the result is a
    /// null message and the restore goes on.
    /// </summary>
    private static Task<string?> EnsureDestinationCompatibilityAsync(
        ConnectionInfo destination,
        Func<string, int, Task> reportProgress)
    {
        var handler = DatabaseMigratorRegistry.RestoreCompatibilityHandlers
            .FirstOrDefault(x => x.CanHandleRestoreDestination(destination));

        return handler != null
            ? handler.EnsureRestoreCompatibilityAsync(destination, reportProgress)
            : Task.FromResult<string?>(null);
    }
}
