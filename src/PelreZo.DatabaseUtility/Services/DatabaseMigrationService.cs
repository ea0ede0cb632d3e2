/*
 * Copies table data from a source database to a destination, which may use another dialect.
 * MigrateAsync opens both connections and creates the schema on an empty destination. It keeps the
 * source tables whose names also exist in the destination and asks before emptying any that hold
 * rows. It then hands each table to the first registered migrator that accepts its
 * TableMigrationContext. The copy itself reports progress from 5 to 100 by rows copied. The static
 * helpers for quoting, commands, scalars and PostgreSQL value conversion are shared with schema
 * creation and the migrators.
 */
using System.Data.Common;
using System.Globalization;
using PelreZo.DatabaseUtility.Models;

namespace PelreZo.DatabaseUtility.Services;

/// <summary>Copies the data of every table that a source and a destination database share.</summary>
internal sealed class DatabaseMigrationService
{
    private const int CommitBatchSize = 1000;
    private const int BulkBatchSize = 5000;

    public async Task<MigrationResult> MigrateAsync(
        ConnectionInfo source,
        ConnectionInfo destination,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmReplace)
    {
        try
        {
            await using var sourceConnection = DatabaseConnectionService.CreateConnection(source);
            await using var destinationConnection = DatabaseConnectionService.CreateConnection(destination);
            var sourceType = Enum.Parse<DatabaseType>(source.DbType);
            var destinationType = Enum.Parse<DatabaseType>(destination.DbType);

            // A missing source file is reported by its full path before any connection is opened.
            if (sourceType == DatabaseType.Sqlite && !File.Exists(Path.GetFullPath(source.SqlitePath)))
                return MigrationResult.Failure(LocalizationService.Tr("Errors.SourceSqliteFileNotFound", Path.GetFullPath(source.SqlitePath)));

            await reportProgress(LocalizationService.Tr("Progress.OpeningConnections"), 0);
            await sourceConnection.OpenAsync();
            await destinationConnection.OpenAsync();

            // An empty table list is taken as a fresh destination: the schema script runs, and the
            // list is read again.
            var destinationTables = await GetTablesAsync(destinationConnection, destinationType);
            if (destinationTables.Count == 0)
            {
                await reportProgress(LocalizationService.Tr("Progress.CreatingSchema"), 2);
                await DatabaseInitializationService.CreateSchemaAsync(destinationConnection, destinationType);
                destinationTables = await GetTablesAsync(destinationConnection, destinationType);
            }

            // Names match case-insensitively, so a source Users meets a destination users; from
            // here on, the source spelling is used on both sides.
            var tables = (await GetTablesAsync(sourceConnection, sourceType))
                .Where(table => destinationTables.Contains(table, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Only destination tables that will be copied into are checked for rows; other tables
            // are left alone.
            var filledTables = new List<string>();
            foreach (var table in tables)
            {
                if (await CountRowsAsync(destinationConnection, destinationType, table) > 0)
                    filledTables.Add(table);
            }

            // Declining the question ends with a failed result before anything in the destination
            // is changed.
            if (filledTables.Count > 0)
            {
                if (!await confirmReplace(LocalizationService.Tr("Messages.DestinationContainsData", string.Join(", ", filledTables))))
                    return MigrationResult.Failure(LocalizationService.Tr("Errors.DestinationNotOverwritten"));

                await reportProgress(LocalizationService.Tr("Progress.EmptyingDestinationTables"), 4);
                foreach (var table in filledTables)
                    await ExecuteAsync(destinationConnection, $"DELETE FROM {QuoteIdentifier(destinationType, table)};");
            }

            // Source rows of all tables to copy are counted once, before copying starts, and this
            // total drives the percent.
            long total = 0;
            foreach (var table in tables)
                total += await CountRowsAsync(sourceConnection, sourceType, table);

            long copied = 0;
            // Maps copied rows onto 5 to 100, and Math.Max guards an empty source. For example,
            // 2500 of 10000 rows gives 5 + 95*2500/10000 = 5 + 23 = 28 percent after integer
            // division.
            int Percent() => 5 + (int)(95 * copied / Math.Max(total, 1));
            foreach (var table in tables)
            {
                var step = LocalizationService.Tr("Progress.CopyingTable", table);
                // Each table gets a new context that shares both open connections; its RowProgress
                // adds to the running copied count that Percent reads.
                var context = new TableMigrationContext
                {
                    SourceType = sourceType,
                    DestinationType = destinationType,
                    SourceConnection = sourceConnection,
                    DestinationConnection = destinationConnection,
                    Table = table,
                    Columns = await GetColumnsAsync(sourceConnection, sourceType, table),
                    CommitBatchSize = CommitBatchSize,
                    BulkBatchSize = BulkBatchSize,
                    RowProgress = async rows =>
                    {
                        // The copied count is shared by this callback and Percent, so each report
                        // covers the rows of all tables so far.
                        copied += rows;
                        await reportProgress(step, Percent());
                    }
                };

                // Reported once before each table, so a table that yields no rows still shows its
                // step.
                await reportProgress(step, Percent());
                // First throws when no migrator accepts the context, and the catch makes that a
                // failed result. The returned count is not used; the total comes only from
                // RowProgress.
                await DatabaseMigratorRegistry.TableMigrators.First(m => m.CanHandle(context)).CopyAsync(context);
            }

            await reportProgress(LocalizationService.Tr("Progress.CopyFinished"), 100);
            return MigrationResult.Success(LocalizationService.Tr("Messages.CopyCompleted", copied, tables.Count));
        }
        catch (Exception ex)
        {
            return MigrationResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Doubles the closing quote character inside the name so it cannot end the quoted identifier;
    /// for example, my`t becomes `my``t` for MySql. SQLite and PostgreSQL both use double quotes.
    /// </summary>
    public static string QuoteIdentifier(DatabaseType type, string identifier) => type switch
    {
        DatabaseType.MySql => $"`{identifier.Replace("`", "``")}`",
        DatabaseType.SqlServer => $"[{identifier.Replace("]", "]]")}]",
        _ => $"\"{identifier.Replace("\"", "\"\"")}\""
    };

    /// <summary>Names the parameter of the column at <paramref name="index"/>; every supported provider takes @name.</summary>
    public static string ParameterName(DatabaseType type, int index) => $"@p{index}";

    /// <summary>Reads column name to data_type of a table of the current PostgreSQL schema.</summary>
    public static async Task<Dictionary<string, string>> GetPostgresColumnTypesAsync(DbConnection connection, string table)
    {
        var columnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var command = CreateCommand(connection,
            "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @name;",
            table);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columnTypes[reader.GetString(0)] = reader.GetString(1);
        return columnTypes;
    }

    /// <summary>
    /// Turns a source value into what the PostgreSQL column takes: SQLite and MySql hand booleans
    /// as integers and SQLite hands timestamps as text.
    /// </summary>
    public static object ConvertPostgresValue(IReadOnlyDictionary<string, string> columnTypes, string column, object value)
    {
        // Null values and columns missing from the type map pass through unchanged.
        if (value is DBNull || !columnTypes.TryGetValue(column, out var dataType))
            return value;

        // Any non-zero number, such as 1 or -1, becomes true, and 0 becomes false.
        if (dataType == "boolean" && value is not bool)
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;

        // The prefix covers both timestamp types, with and without time zone; text that does not
        // parse under the invariant culture throws.
        if (dataType.StartsWith("timestamp", StringComparison.Ordinal) && value is string text)
            return DateTime.Parse(text, CultureInfo.InvariantCulture);

        return value;
    }

    internal static async Task ExecuteAsync(DbConnection connection, string sql)
    {
        await using var command = CreateCommand(connection, sql);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Runs a query and returns its first value; <paramref name="name"/> is bound to @name.</summary>
    internal static async Task<object?> ScalarAsync(DbConnection connection, string sql, string? name = null)
    {
        await using var command = CreateCommand(connection, sql, name);
        return await command.ExecuteScalarAsync();
    }

    private static DbCommand CreateCommand(DbConnection connection, string sql, string? name = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // A timeout of 0 lets long copies and counts run without a time limit.
        command.CommandTimeout = 0;
        if (name != null)
        {
            var parameter = command.CreateParameter();
            // The one optional parameter is always named @name, so every query that passes a name
            // must refer to @name.
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);
        }

        return command;
    }

    private static async Task<List<string>> GetTablesAsync(DbConnection connection, DatabaseType type)
    {
        // SQLite lists tables from sqlite_master and skips names starting with sqlite; the other
        // dialects read base tables of the current schema or database, which leaves out views.
        var sql = type == DatabaseType.Sqlite
            ? "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;"
            : "SELECT table_name FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND table_schema = "
              + type switch { DatabaseType.MySql => "DATABASE()", DatabaseType.Postgres => "current_schema()", _ => "SCHEMA_NAME()" }
              + " ORDER BY table_name;";

        var tables = new List<string>();
        await using var command = CreateCommand(connection, sql);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            tables.Add(reader.GetString(0));
        return tables;
    }

    private static async Task<long> CountRowsAsync(DbConnection connection, DatabaseType type, string table) =>
        Convert.ToInt64(await ScalarAsync(connection, $"SELECT COUNT(*) FROM {QuoteIdentifier(type, table)};"), CultureInfo.InvariantCulture);

    private static async Task<IReadOnlyList<string>> GetColumnsAsync(DbConnection connection, DatabaseType type, string table)
    {
        // WHERE 1 = 0 returns no rows, but the reader still exposes the column names in the order
        // SELECT * yields them.
        await using var command = CreateCommand(connection, $"SELECT * FROM {QuoteIdentifier(type, table)} WHERE 1 = 0;");
        await using var reader = await command.ExecuteReaderAsync();
        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
    }
}
