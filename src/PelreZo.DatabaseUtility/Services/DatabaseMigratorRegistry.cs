/*
 * Holds one shared, ordered set of table-data migrators and exposes it whole, or filtered to those
 * that also handle restore-destination compatibility.
 */
namespace PelreZo.DatabaseUtility.Services;

internal static class DatabaseMigratorRegistry
{
    private static readonly ITableDataMigrator[] Migrators =
    [
        new PostgresTableMigrator(),
        new SqlServerTableMigrator(),
        new MySqlTableMigrator(),
        new GenericInsertTableMigrator()
    ];

    public static IReadOnlyList<ITableDataMigrator> TableMigrators => Migrators;

    /// <summary>
    /// The filter keeps array order, and the restore service takes the first handler that accepts
    /// the destination.
    /// </summary>
    public static IReadOnlyList<IRestoreDestinationCompatibilityHandler> RestoreCompatibilityHandlers =>
        Migrators.OfType<IRestoreDestinationCompatibilityHandler>().ToArray();
}
