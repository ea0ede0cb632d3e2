/*
 * Copies one table's rows into PostgreSQL through a COPY ... FROM STDIN text stream. CopyAsync
 * chooses how the source is read. A Postgres source is read with its own SELECT and its values
 * pass through unconverted. Any other source is read with a provider-neutral command, and each
 * value is first converted against the destination's column types. Both paths end in
 * CopyReaderTextAsync, which turns every field into COPY text (FormatCopyTextField, then
 * EscapeCopyTextField), writes one tab-separated line per row and reports progress to the caller's
 * callback in chunks.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Npgsql;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class PostgresTableMigrator : ITableDataMigrator
{
    /// <summary>
    /// Any source type is accepted; only the destination must be Postgres with an Npgsql
    /// connection.
    /// </summary>
    public bool CanHandle(TableMigrationContext context) => context.DestinationType == DatabaseType.Postgres 
        && context.DestinationConnection is NpgsqlConnection;

    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        // Repeats the CanHandle check, so a direct call with another connection type fails before
        // any SQL is sent.
        if (context.DestinationConnection is not NpgsqlConnection destinationConnection)
            throw new InvalidOperationException("Postgres migrator requires a PostgreSQL destination connection.");

        // Postgres-to-Postgres path: identifiers are quoted for Postgres on both sides, and there
        // is no type lookup or value conversion.
        if (context.SourceType == DatabaseType.Postgres && context.SourceConnection is NpgsqlConnection sourcePgConnection)
        {
            var quotedTable = DatabaseMigrationService.QuoteIdentifier(DatabaseType.Postgres, context.Table);
            var quotedColumns =
                string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(DatabaseType.Postgres, c)));

            return await CopyTableTextAsync(
                sourcePgConnection,
                destinationConnection,
                quotedTable,
                quotedColumns,
                context.Columns.Count,
                context.CommitBatchSize,
                context.RowProgress);
        }

        // For other sources, the table name is quoted in the source dialect for the read and in
        // the Postgres dialect for the COPY target.
        await using DbCommand sourceCmd = context.SourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        // Zero removes the command timeout, so a long read of a large table is not cut off.
        sourceCmd.CommandTimeout = 0;
        // Fetched before the reader opens; CopyReaderTextAsync looks up each value's column name
        // in this map to convert it.
        var destinationColumnTypes =
            await DatabaseMigrationService.GetPostgresColumnTypesAsync(context.DestinationConnection, context.Table);

        var quotedTableDestination = DatabaseMigrationService.QuoteIdentifier(context.DestinationType, context.Table);
        var quotedColumnsDestination =
            string.Join(",",
                context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(context.DestinationType, c)));
        // SequentialAccess fits the read loop, which touches each ordinal once and in ascending
        // order.
        await using DbDataReader reader = await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        return await CopyTableTextAsync(
            reader,
            destinationConnection,
            quotedTableDestination,
            quotedColumnsDestination,
            context.Columns,
            context.CommitBatchSize,
            context.RowProgress,
            destinationColumnTypes);
    }

    /// <summary>
    /// Forwards to the connection overload of CopyTableBinaryAsync, which runs the SELECT itself;
    /// the rows still go through the text-format COPY in CopyReaderTextAsync.
    /// </summary>
    public static Task<long> CopyTableTextAsync(
        NpgsqlConnection sourceConnection,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        int columnCount,
        int commitBatchSize,
        Func<int, Task> rowProgress) =>
        CopyTableBinaryAsync(
            sourceConnection,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columnCount,
            commitBatchSize,
            rowProgress);

    /// <summary>
    /// Passes the column names and type map so each value is converted; columns.Count sets how many
    /// reader ordinals are read per row.
    /// </summary>
    public static Task<long> CopyTableTextAsync(
        DbDataReader sourceReader,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        IReadOnlyList<string> columns,
        int commitBatchSize,
        Func<int, Task> rowProgress,
        IReadOnlyDictionary<string, string> destinationColumnTypes) =>
        CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columns,
            columns.Count,
            commitBatchSize,
            rowProgress,
            destinationColumnTypes);

    public static async Task<long> CopyTableBinaryAsync(
        NpgsqlConnection sourceConnection,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        int columnCount,
        int commitBatchSize,
        Func<int, Task> rowProgress)
    {
        // Runs SELECT *, so the source table's column order must match the quoted column list used
        // for the COPY.
        await using NpgsqlCommand sourceCmd = sourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {quotedTable};";
        sourceCmd.CommandTimeout = 0;
        await using NpgsqlDataReader sourceReader =
            await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        // Passing null for both the columns and the type map turns off per-value conversion, so
        // Postgres values go straight to text formatting.
        return await CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            null,
            columnCount,
            commitBatchSize,
            rowProgress,
            null);
    }

    /// <summary>
    /// Same forwarding as the reader overload of CopyTableTextAsync.
    /// </summary>
    public static Task<long> CopyTableBinaryAsync(
        DbDataReader sourceReader,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        IReadOnlyList<string> columns,
        int commitBatchSize,
        Func<int, Task> rowProgress,
        IReadOnlyDictionary<string, string> destinationColumnTypes) =>
        CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columns,
            columns.Count,
            commitBatchSize,
            rowProgress,
            destinationColumnTypes);

    private static async Task<long> CopyReaderTextAsync(
        DbDataReader sourceReader,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        IReadOnlyList<string>? columns,
        int columnCount,
        int commitBatchSize,
        Func<int, Task> rowProgress,
        IReadOnlyDictionary<string, string>? destinationColumnTypes)
    {
        // Text-format COPY: a tab separates fields, a newline ends a row, and \N marks NULL, which
        // matches what FormatCopyTextField emits.
        var copyCommand = $"COPY {quotedTable} ({quotedColumns}) FROM STDIN";
        // Disposing the importer at method exit completes the COPY on the server.
        await using var importer = await destinationConnection.BeginTextImportAsync(copyCommand);

        long copied = 0;
        int pending = 0;

        while (await sourceReader.ReadAsync())
        {
            // Ordinals 0 to columnCount-1 are read by position, so the reader must supply at least
            // columnCount columns in the destination list's order.
            string[] rowValues = new string[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                // NULLs become DBNull, so the converter and the formatter both see one form of
                // null.
                object? value = await sourceReader.IsDBNullAsync(i)
                    ? DBNull.Value
                    : sourceReader.GetValue(i);

                if (columns != null && destinationColumnTypes != null)
                    value = DatabaseMigrationService.ConvertPostgresValue(
                        destinationColumnTypes,
                        columns[i],
                        value);

                rowValues[i] = FormatCopyTextField(value);
            }

            await importer.WriteLineAsync(string.Join('\t', rowValues));
            copied++;
            pending++;

            // Progress is reported in chunks of commitBatchSize rows, and a size of zero or less
            // reports after every row. Example: 2500 rows with size 1000 report 1000, then 1000,
            // then 500 after the loop.
            if (pending >= commitBatchSize)
            {
                await rowProgress(pending);
                pending = 0;
            }
        }

        // Pushes buffered text to the server before the final progress report.
        await importer.FlushAsync();

        // Reports the remainder that stayed below the batch size.
        if (pending > 0)
            await rowProgress(pending);

        return copied;
    }

    /// <summary>
    /// Turns one value into a COPY text field. The order of the switch arms matters: DateTime,
    /// DateTimeOffset, DateOnly, TimeOnly and Guid are also IFormattable, so they must be matched
    /// before the generic arm.
    /// </summary>
    private static string FormatCopyTextField(object? value)
    {
        if (value is null || value == DBNull.Value)
            return @"\N";

        // Examples: the bytes 0x01, 0xAB become \x01ab in bytea hex form, true becomes t, and 1.5m
        // becomes 1.5 under invariant culture rather than a comma form.
        string raw = value switch
        {
            byte[] bytes => "\\x" + Convert.ToHexString(bytes).ToLowerInvariant(),
            bool b => b ? "t" : "f",
            DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
            DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly t => t.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            Guid g => g.ToString("D").ToLowerInvariant(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString() ?? string.Empty
        };

        // Escaping runs after formatting, so the bytea prefix \x is sent as \\x and COPY reads it
        // back as \x.
        return EscapeCopyTextField(raw);
    }

    /// <summary>
    /// Escapes the characters that have meaning in COPY text format: backslash, tab, newline and
    /// carriage return. Example: a tab inside a value becomes the two characters \t, so the value
    /// stays in one field.
    /// </summary>
    private static string EscapeCopyTextField(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\':
                    sb.Append(@"\\");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }
}
