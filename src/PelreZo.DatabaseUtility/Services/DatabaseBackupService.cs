/*
 * Writes a backup of any supported database as a single SQLite file. BackupAsync makes the target
 * path absolute and ending in .sqlite. A SQLite source is then copied directly, while other types
 * are migrated into a fresh SQLite file through DatabaseMigrationService. Both routes finish by
 * running VACUUM on the backup and reporting its size. Progress goes to the caller's callback as a
 * message plus a percentage.
 */
using Microsoft.Data.Sqlite;
using PelreZo.DatabaseUtility.Models;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class DatabaseBackupService
{
    /// <summary>
    /// Its own instance, built with new rather than taken from the service container, and used only
    /// by the migration route.
    /// </summary>
    private readonly DatabaseMigrationService _migrationService = new DatabaseMigrationService();

    public async Task<BackupResult> BackupAsync(
        ConnectionInfo source,
        string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        // Blank or whitespace paths return a failure result before any file work; nothing is
        // thrown.
        if (string.IsNullOrWhiteSpace(backupFilePath))
        {
            return BackupResult.Failure(LocalizationService.Tr("Errors.BackupPathRequired"));
        }

        // Forces the .sqlite extension, so "backup.db" becomes "backup.sqlite" and "backup" gains
        // it; the check ignores case, so ".SQLITE" is kept as is.
        if (!backupFilePath.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase))
        {
            backupFilePath = Path.ChangeExtension(backupFilePath, ".sqlite");
        }

        backupFilePath = Path.GetFullPath(backupFilePath);

        if (string.Equals(source.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            return await BackupSqliteAsync(source, backupFilePath, reportProgress);
        }

        return await BackupViaMigrationAsync(source, backupFilePath, reportProgress);
    }

    private static async Task<BackupResult> BackupSqliteAsync(
        ConnectionInfo source,
        string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        var sourcePath = Path.GetFullPath(source.SqlitePath ?? string.Empty);
        if (!File.Exists(sourcePath))
        {
            return BackupResult.Failure(LocalizationService.Tr("Errors.SourceSqliteFileNotFound", sourcePath));
        }

        // Refuses to back up onto the source file itself; the comparison ignores case.
        if (string.Equals(sourcePath, backupFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return BackupResult.Failure(LocalizationService.Tr("Errors.SourceAndBackupSamePath"));
        }

        await reportProgress(LocalizationService.Tr("Progress.CopyingSqliteDatabaseFile"), 10);

        var backupDir = Path.GetDirectoryName(backupFilePath);
        if (!string.IsNullOrWhiteSpace(backupDir))
        {
            Directory.CreateDirectory(backupDir);
        }

        // Overwrites any existing backup; the VACUUM below then rebuilds the copy without free
        // pages, which can leave it smaller than the source.
        File.Copy(sourcePath, backupFilePath, overwrite: true);

        await reportProgress(LocalizationService.Tr("Progress.CompactingBackupWithVacuum"), 70);

        var backupConnectionString = $"Data Source={backupFilePath};";
        await using var connection = new SqliteConnection(backupConnectionString);
        await connection.OpenAsync();
        await using var vacuumCmd = connection.CreateCommand();
        vacuumCmd.CommandText = "VACUUM;";
        // Zero means no command timeout, so VACUUM on a large file is not cut off.
        vacuumCmd.CommandTimeout = 0;
        await vacuumCmd.ExecuteNonQueryAsync();

        var fileSize = new FileInfo(backupFilePath).Length;
        var formattedSize = FormatBytes(fileSize);
        await reportProgress(LocalizationService.Tr("Messages.BackupCompleteSize", formattedSize), 100);

        return BackupResult.Success(LocalizationService.Tr("Messages.SqliteBackupCompleteFileSize", formattedSize));
    }

    private async Task<BackupResult> BackupViaMigrationAsync(
        ConnectionInfo source,
        string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        await reportProgress(LocalizationService.Tr("Progress.PreparingBackupDestination"), 2);

        var backupDir = Path.GetDirectoryName(backupFilePath);
        if (!string.IsNullOrWhiteSpace(backupDir))
        {
            Directory.CreateDirectory(backupDir);
        }

        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // delete; the migration then starts from a new file rather than an old backup.
        if (File.Exists(backupFilePath))
        {
            await reportProgress(LocalizationService.Tr("Progress.RemovingPreviousBackupFile"), 4);
            SqliteConnection.ClearAllPools();
            File.Delete(backupFilePath);
        }

        var destination = new ConnectionInfo
        {
            DbType = "Sqlite",
            SqlitePath = backupFilePath
        };

        await reportProgress(LocalizationService.Tr("Progress.CopyingDataToBackupFile"), 6);
        // Migration progress from 0 to 100 is mapped into the 6 to 90 band; the last callback
        // returns true for every call.
        var migrationResult = await _migrationService.MigrateAsync(
            source,
            destination,
            async (step, pct) =>
            {
                await reportProgress(step, ScalePercent(pct, 6, 90));
            },
            _ => Task.FromResult(true));

        if (!migrationResult.IsSuccess)
        {
            return BackupResult.Failure(LocalizationService.Tr("Errors.BackupFailedWithMessage", migrationResult.Message));
        }

        // Reached only after a successful migration; on failure, the partly written file is left
        // in place.
        await reportProgress(LocalizationService.Tr("Progress.CompactingBackupWithVacuum"), 92);
        var backupConnectionString = $"Data Source={backupFilePath};";
        await using var connection = new SqliteConnection(backupConnectionString);
        await connection.OpenAsync();
        await using var vacuumCmd = connection.CreateCommand();
        vacuumCmd.CommandText = "VACUUM;";
        vacuumCmd.CommandTimeout = 0;
        await vacuumCmd.ExecuteNonQueryAsync();

        var fileSize = new FileInfo(backupFilePath).Length;
        var formattedSize = FormatBytes(fileSize);
        await reportProgress(LocalizationService.Tr("Messages.BackupCompleteSize", formattedSize), 100);

        return BackupResult.Success(LocalizationService.Tr(
            "Messages.BackupCompleteSqliteFile",
            Path.GetFileName(backupFilePath),
            formattedSize));
    }

    /// <summary>
    /// Maps an inner percentage onto a band: inner 50 in 6..90 gives 6 + round(84 × 0.5) = 48,
    /// while 0 and 100 map to the band's ends.
    /// </summary>
    private static int ScalePercent(int inner, int outerStart, int outerEnd)
        => outerStart + (int)Math.Round((outerEnd - outerStart) * (inner / 100d));

    /// <summary>
    /// Uses 1024-based units with one decimal, formatted under the current culture: 1536 bytes
    /// gives "1.5 KB" and 1023 gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
        }

        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }

        return $"{bytes} B";
    }
}
