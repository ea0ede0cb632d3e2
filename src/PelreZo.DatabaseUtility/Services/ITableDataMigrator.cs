using System.Data.Common;

namespace PelreZo.DatabaseUtility.Services;

/// <summary>Copies the rows of one table from an open source connection to an open destination connection.</summary>
internal interface ITableDataMigrator
{
    bool CanHandle(TableMigrationContext context);

    /// <summary>Copies the rows and returns how many were copied.</summary>
    Task<long> CopyAsync(TableMigrationContext context);
}

/// <summary>One table to copy.</summary>
internal sealed class TableMigrationContext
{
    public required DatabaseType SourceType { get; init; }

    public required DatabaseType DestinationType { get; init; }

    public required DbConnection SourceConnection { get; init; }

    public required DbConnection DestinationConnection { get; init; }

    public required string Table { get; init; }

    /// <summary>Gets the source table's columns in order; the migrators read rows of <c>SELECT *</c> by index.</summary>
    public required IReadOnlyList<string> Columns { get; init; }

    /// <summary>Gets how many rows are written between two commits and progress reports.</summary>
    public required int CommitBatchSize { get; init; }

    /// <summary>Gets how many rows a bulk copy sends at once.</summary>
    public required int BulkBatchSize { get; init; }

    /// <summary>Gets the callback told how many more rows were copied.</summary>
    public required Func<int, Task> RowProgress { get; init; }
}
