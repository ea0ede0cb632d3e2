/*
 * Copies one table into a MySql destination with a single MySqlBulkCopy that streams a SELECT *
 * reader from the source. Before a restore, it checks the destination server's global local_infile
 * setting, which the bulk copy needs, and tries to turn it on if it is off. If turning it on
 * fails, it returns a translated error instead of throwing.
 */
using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using PelreZo.DatabaseUtility.Models;

namespace PelreZo.DatabaseUtility.Services;

/// <summary>
/// Loads rows into MySql with <see cref="MySqlBulkCopy"/>, which needs local_infile on the server;
/// makes sure of that before a restore.
/// </summary>
internal sealed class MySqlTableMigrator : ITableDataMigrator, IRestoreDestinationCompatibilityHandler
{
    /// <summary>
    /// Both the declared type and the actual connection object must be MySql, because the bulk copy
    /// needs a MySqlConnection.
    /// </summary>
    public bool CanHandle(TableMigrationContext context) => context.DestinationType == DatabaseType.MySql
        && context.DestinationConnection is MySqlConnection;

    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        if (context.DestinationConnection is not MySqlConnection destinationConnection)
            throw new InvalidOperationException("MySql migrator requires a MySql destination connection.");

        await using DbCommand sourceCmd = context.SourceConnection.CreateCommand();
        // The source table is quoted by the source's own rules, and SELECT * returns columns in
        // the order that Columns lists.
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        // A timeout of 0 means no time limit, so large tables are not cut off.
        sourceCmd.CommandTimeout = 0;
        await using DbDataReader reader = await sourceCmd.ExecuteReaderAsync();

        var bulkCopy = new MySqlBulkCopy(destinationConnection)
        {
            DestinationTableName = DatabaseMigrationService.QuoteIdentifier(DatabaseType.MySql, context.Table),
            BulkCopyTimeout = 0
        };
        // Reader column i is mapped to the destination column of the same name. This is how source
        // order matches destination names even when the destination's column order differs.
        for (int i = 0; i < context.Columns.Count; i++)
            bulkCopy.ColumnMappings.Add(new MySqlBulkCopyColumnMapping(i, context.Columns[i]));

        var result = await bulkCopy.WriteToServerAsync(reader);
        // Progress is reported once, with the full inserted count, after the load ends.
        await context.RowProgress(result.RowsInserted);
        return result.RowsInserted;
    }

    public bool CanHandleRestoreDestination(ConnectionInfo destination) => destination.DbType == "MySql";

    public async Task<string?> EnsureRestoreCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress)
    {
        await reportProgress(LocalizationService.Tr("Progress.CheckingLocalInfile"), 1);
        await using var connection = DatabaseConnectionService.CreateConnection(destination);
        await connection.OpenAsync();
        // A value of 1 means loading is already allowed, so nothing is changed on the server.
        if (Convert.ToInt64(await DatabaseMigrationService.ScalarAsync(connection, "SELECT @@GLOBAL.local_infile;"), CultureInfo.InvariantCulture) == 1)
            return null;

        try
        {
            // Setting a global variable needs server privileges; a MySqlException here ends the
            // restore with a message instead of an exception.
            await DatabaseMigrationService.ExecuteAsync(connection, "SET GLOBAL local_infile = 1;");
            return null;
        }
        catch (MySqlException ex)
        {
            return LocalizationService.Tr("Errors.MySqlLocalInfileDisabled", ex.Message);
        }
    }
}
