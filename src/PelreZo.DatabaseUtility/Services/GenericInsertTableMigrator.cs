/*
 * Copies every row of one table from source to destination with a parameterized single-row INSERT,
 * and accepts any context. CopyAsync streams the source through a reader and reuses one insert
 * command, overwriting its parameter values for each row. It commits the destination transaction
 * every CommitBatchSize rows, reporting progress at each commit and once more for the leftover
 * rows. For Postgres destinations it first looks up the column types and converts each value
 * through DatabaseMigrationService before binding it.
 */
using System.Data.Common;
using System.Text;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class GenericInsertTableMigrator : ITableDataMigrator
{
    public bool CanHandle(TableMigrationContext context) => true;

    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        await using var sourceCmd = context.SourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        // Zero turns off the command timeout, so long reads of large tables are not cut off.
        sourceCmd.CommandTimeout = 0;

        await using var reader = await sourceCmd.ExecuteReaderAsync();

        Dictionary<string, string>? destinationColumnTypes = null;
        if (context.DestinationType == DatabaseType.Postgres)
        {
            destinationColumnTypes = await DatabaseMigrationService.GetPostgresColumnTypesAsync(context.DestinationConnection, context.Table);
        }

        string quotedTable = DatabaseMigrationService.QuoteIdentifier(context.DestinationType, context.Table);
        string columnList = string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(context.DestinationType, c)));
        var insertSql = new StringBuilder();
        insertSql.Append("INSERT INTO ");
        insertSql.Append(quotedTable);
        insertSql.Append(" (");
        insertSql.Append(columnList);
        insertSql.Append(") VALUES (");
        // Placeholders are generated by position, so parameter i pairs with context.Columns[i] and
        // with reader ordinal i below.
        insertSql.Append(string.Join(",", context.Columns.Select((_, i) => DatabaseMigrationService.ParameterName(context.DestinationType, i))));
        insertSql.Append(')');

        DbTransaction destinationTransaction = await context.DestinationConnection.BeginTransactionAsync();

        await using var insertCmd = context.DestinationConnection.CreateCommand();
        insertCmd.Transaction = destinationTransaction;
        insertCmd.CommandText = insertSql.ToString();
        insertCmd.CommandTimeout = 0;

        // Parameters are created once with DBNull placeholders, and the row loop only replaces
        // their values.
        for (int i = 0; i < context.Columns.Count; i++)
        {
            DbParameter param = insertCmd.CreateParameter();
            param.ParameterName = DatabaseMigrationService.ParameterName(context.DestinationType, i);
            param.Value = DBNull.Value;
            insertCmd.Parameters.Add(param);
        }

        // Postgres skips preparation. For other types, a failed prepare is ignored and the copy
        // runs unprepared.
        if (context.DestinationType != DatabaseType.Postgres)
        {
            try
            {
                await insertCmd.PrepareAsync();
            }
            catch
            {
                // proceed without prepared plan
            }
        }

        long copied = 0;
        int pendingSinceCommit = 0;

        while (await reader.ReadAsync())
        {
            for (int i = 0; i < context.Columns.Count; i++)
            {
                // Values are read by ordinal i, so the column order of the source's SELECT * must
                // match context.Columns.
                object value = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);
                if (context.DestinationType == DatabaseType.Postgres && destinationColumnTypes != null)
                {
                    value = DatabaseMigrationService.ConvertPostgresValue(destinationColumnTypes, context.Columns[i], value);
                }
                insertCmd.Parameters[i].Value = value;
            }

            await insertCmd.ExecuteNonQueryAsync();

            copied++;
            pendingSinceCommit++;

            // Each full batch commits, disposes and reopens the transaction and re-binds it to the
            // command. For example, with a batch of 1000 and 2500 rows, commits happen at 1000 and
            // 2000, each reporting 1000.
            if (pendingSinceCommit >= context.CommitBatchSize)
            {
                await destinationTransaction.CommitAsync();
                await destinationTransaction.DisposeAsync();
                destinationTransaction = await context.DestinationConnection.BeginTransactionAsync();
                insertCmd.Transaction = destinationTransaction;
                pendingSinceCommit = 0;
                await context.RowProgress(context.CommitBatchSize);
            }
        }

        // Commits the rows after the last full batch. With zero rows, the transaction commits
        // empty.
        await destinationTransaction.CommitAsync();
        await destinationTransaction.DisposeAsync();

        // Reports the rows left after the last full batch once: 2500 % 1000 = 500 is reported, and
        // an exact multiple reports nothing extra.
        int remainder = (int)(copied % context.CommitBatchSize);
        if (remainder > 0)
            await context.RowProgress(remainder);

        return copied;
    }
}
