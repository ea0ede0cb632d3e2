/*
 * Copies a table between two SQL Server connections. It streams SELECT * rows into a DataTable
 * buffer and pushes the buffer with SqlBulkCopy whenever it reaches BulkBatchSize rows. Progress
 * goes to RowProgress in CommitBatchSize chunks, counted only in whole written buffers. The number
 * of rows written is returned.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class SqlServerTableMigrator : ITableDataMigrator
{
    public bool CanHandle(TableMigrationContext context) => context.SourceType == DatabaseType.SqlServer 
        && context.DestinationType == DatabaseType.SqlServer
        && context.SourceConnection is SqlConnection 
        && context.DestinationConnection is SqlConnection;

    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        if (context.SourceConnection is not SqlConnection sourceConnection ||
            context.DestinationConnection is not SqlConnection destinationConnection)
            throw new InvalidOperationException("SQL Server migrator requires SQL Server connections.");

        string quotedTable = DatabaseMigrationService.QuoteIdentifier(DatabaseType.SqlServer, context.Table);
        await using SqlCommand sourceCmd = sourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {quotedTable};";
        sourceCmd.CommandTimeout = 0;
        await using SqlDataReader reader = await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        // TableLock takes a bulk-update lock on the destination table, and UseInternalTransaction
        // wraps each batch in its own transaction, so earlier batches stay committed if a later
        // one fails.
        using var bulkCopy = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.UseInternalTransaction, null)
        {
            DestinationTableName = quotedTable,
            BatchSize = context.BulkBatchSize,
            BulkCopyTimeout = 0,
        };

        // Mapping is by name, so the destination's column order may differ; the DataTable columns
        // below carry the same names.
        foreach (string column in context.Columns)
        {
            bulkCopy.ColumnMappings.Add(column, column);
        }

        // Columns typed as object accept any provider value and leave type handling to SqlBulkCopy
        // at write time.
        var tableBuffer = new DataTable();
        foreach (string column in context.Columns)
            tableBuffer.Columns.Add(column, typeof(object));

        long copied = 0;
        int pending = 0;

        while (await reader.ReadAsync())
        {
            var row = tableBuffer.NewRow();
            // Reads by position: ordinal i lands in the column named Columns[i], so the SELECT *
            // order must match context.Columns.
            for (int i = 0; i < context.Columns.Count; i++)
                row[i] = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);

            tableBuffer.Rows.Add(row);

            if (tableBuffer.Rows.Count >= context.BulkBatchSize)
            {
                await bulkCopy.WriteToServerAsync(tableBuffer);
                copied += tableBuffer.Rows.Count;
                pending += tableBuffer.Rows.Count;
                // Clear drops the rows but keeps the column schema for the next buffer.
                tableBuffer.Clear();
                // Progress advances in whole buffers. Example: with BulkBatchSize 1000 and
                // CommitBatchSize 2500, the first report comes at 3000 rows.
                if (pending >= context.CommitBatchSize)
                {
                    await context.RowProgress(pending);
                    pending = 0;
                }
            }
        }

        // Writes the partial last buffer, which never reached BulkBatchSize.
        if (tableBuffer.Rows.Count > 0)
        {
            await bulkCopy.WriteToServerAsync(tableBuffer);
            copied += tableBuffer.Rows.Count;
            pending += tableBuffer.Rows.Count;
        }

        if (pending > 0)
            await context.RowProgress(pending);

        return copied;
    }
}
