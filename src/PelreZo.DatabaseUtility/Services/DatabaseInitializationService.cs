/*
 * Creates a database for a connection and fills it with the schema script embedded for its
 * dialect. For SQLite, the file itself is the database. For the server dialects, a second
 * connection to the server checks whether the named database exists, drops it, and creates it
 * before the main connection opens. One caller callback receives a step text and a percent; the
 * other asks whether an existing database may be replaced. Any exception becomes a failed result
 * that carries its message.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using PelreZo.DatabaseUtility.Helpers;
using PelreZo.DatabaseUtility.Models;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;

namespace PelreZo.DatabaseUtility.Services;

/// <summary>Creates a PelreZo database and its schema.</summary>
internal sealed class DatabaseInitializationService
{
    public async Task<CreateDatabaseResult> CreateDatabaseAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        try
        {
            // The connection is created here but opened only after any drop and create, once the
            // database exists.
            await using var database = DatabaseConnectionService.CreateConnection(connection);
            // A DbType outside the enum makes Enum.Parse throw, and the catch turns that into a
            // failed result.
            var type = Enum.Parse<DatabaseType>(connection.DbType);
            var name = type == DatabaseType.Sqlite ? Path.GetFullPath(connection.SqlitePath) : connection.Database;

            await reportProgress(LocalizationService.Tr("Progress.CheckingExistingDatabase"), 10);
            if (type == DatabaseType.Sqlite)
            {
                if (File.Exists(name))
                {
                    if (!await confirmRecreate(LocalizationService.Tr("Messages.DatabaseExistsRecreate", name)))
                        return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                    // Pooled SQLite connections can keep the file open, so the pools are cleared
                    // before the delete.
                    SqliteConnection.ClearAllPools();
                    File.Delete(name);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(name)!);
            }
            else
            {
                // The with-expression copies the settings but points PostgreSQL at postgres and
                // SQL Server at master; MySql keeps the name here, and the next step blanks it.
                await using var server = DatabaseConnectionService.CreateConnection(connection with
                {
                    Database = type switch { DatabaseType.Postgres => "postgres", DatabaseType.SqlServer => "master", _ => name }
                });
                // Blanking the database lets the MySql connection open on the server alone, even
                // when the named database does not exist yet.
                if (server is MySqlConnection)
                    server.ConnectionString = new MySqlConnectionStringBuilder(server.ConnectionString) { Database = "" }.ConnectionString;
                await server.OpenAsync();

                var existsSql = type switch
                {
                    DatabaseType.MySql => "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name = @name;",
                    DatabaseType.Postgres => "SELECT COUNT(*) FROM pg_database WHERE datname = @name;",
                    _ => "SELECT COUNT(*) FROM sys.databases WHERE name = @name;"
                };
                // CREATE and DROP take the name as a quoted identifier rather than a parameter,
                // while the existence check binds it as @name.
                var quotedName = DatabaseMigrationService.QuoteIdentifier(type, name);
                if (Convert.ToInt64(await DatabaseMigrationService.ScalarAsync(server, existsSql, name), CultureInfo.InvariantCulture) > 0)
                {
                    if (!await confirmRecreate(LocalizationService.Tr("Messages.DatabaseExistsRecreate", name)))
                        return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                    await reportProgress(LocalizationService.Tr("Progress.DroppingDatabase"), 25);
                    // Clearing both pools releases idle pooled connections to the target before it
                    // is dropped.
                    NpgsqlConnection.ClearAllPools();
                    SqlConnection.ClearAllPools();
                    await DatabaseMigrationService.ExecuteAsync(server, $"DROP DATABASE {quotedName};");
                }

                await reportProgress(LocalizationService.Tr("Progress.CreatingDatabase"), 40);
                await DatabaseMigrationService.ExecuteAsync(server, $"CREATE DATABASE {quotedName};");
            }

            await reportProgress(LocalizationService.Tr("Progress.CreatingSchema"), 70);
            await database.OpenAsync();
            await CreateSchemaAsync(database, type);

            await reportProgress(LocalizationService.Tr("Progress.DatabaseReady"), 100);
            return CreateDatabaseResult.Success(LocalizationService.Tr("Messages.DatabaseCreated", name));
        }
        catch (Exception ex)
        {
            return CreateDatabaseResult.Failure(ex.Message);
        }
    }

    /// <summary>Runs the PelreZo schema script of the connection's dialect on an open connection.</summary>
    internal static Task CreateSchemaAsync(DbConnection connection, DatabaseType type) =>
        DatabaseMigrationService.ExecuteAsync(connection, EmbeddedResourceReader.GetString($"Schema.{type}.sql")!);
}
