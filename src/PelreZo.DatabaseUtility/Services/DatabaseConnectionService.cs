/*
 * Turns a ConnectionInfo into a provider-specific DbConnection for SQLite, MySQL, PostgreSQL or
 * SQL Server, and offers a test that opens one. CreateConnection picks the provider by exact,
 * case-sensitive DbType. It throws InvalidOperationException for unknown types or missing fields,
 * and the three server providers share one validation step. TestAsync turns every exception,
 * including those validation errors, into a failure result carrying the exception message.
 */
using System.Data.Common;
using PelreZo.DatabaseUtility.Models;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;

namespace PelreZo.DatabaseUtility.Services;

internal sealed class DatabaseConnectionService
{
    /// <summary>
    /// Only a blank DbType is caught before trying; every other problem surfaces as an exception
    /// from building or opening the connection.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ConnectionInfo connection)
    {
        if (string.IsNullOrWhiteSpace(connection.DbType))
        {
            return ConnectionTestResult.Failure(LocalizationService.Tr("Errors.DatabaseTypeRequired"));
        }

        try
        {
            // The connection is disposed as soon as the result is built, so the test keeps nothing
            // open.
            using var connectionToTest = CreateConnection(connection);
            await connectionToTest.OpenAsync();
            return ConnectionTestResult.Success(LocalizationService.Tr("Messages.ConnectionSuccessful"));
        }
        catch (Exception ex)
        {
            return ConnectionTestResult.Failure(ex.Message);
        }
    }

    /// <summary>Creates the unopened connection for the connection's type, checking its fields.</summary>
    internal static DbConnection CreateConnection(ConnectionInfo connection) => connection.DbType switch
    {
        "Sqlite" => CreateSqliteConnection(connection),
        "MySql" => CreateMySqlConnection(connection),
        "Postgres" => CreatePostgresConnection(connection),
        "SqlServer" => CreateSqlServerConnection(connection),
        _ => throw new InvalidOperationException(LocalizationService.Tr("Errors.UnsupportedDatabaseType"))
    };

    private static SqliteConnection CreateSqliteConnection(ConnectionInfo connection)
    {
        // Only the path is checked; in the provider's default mode, opening a path that does not
        // exist creates an empty database file there.
        if (string.IsNullOrWhiteSpace(connection.SqlitePath))
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.SqliteDatabaseFilePathRequired"));
        }

        return new SqliteConnection($"Data Source={Path.GetFullPath(connection.SqlitePath)};");
    }

    private static MySqlConnection CreateMySqlConnection(ConnectionInfo connection)
    {
        // Validation runs first, so the uint cast below only ever sees ports 1 to 65535.
        ValidateServerConnection(connection);
        // AllowUserVariables lets SQL text use @variables without them being taken as parameters,
        // and AllowLoadLocalInfile permits LOAD DATA LOCAL INFILE from the client.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = connection.Server,
            Port = (uint)connection.Port,
            UserID = connection.Username,
            Password = connection.Password,
            Database = connection.Database,
            AllowUserVariables = true,
            AllowLoadLocalInfile = true
        };

        return new MySqlConnection(builder.ConnectionString);
    }

    private static NpgsqlConnection CreatePostgresConnection(ConnectionInfo connection)
    {
        ValidateServerConnection(connection);
        // The builder quotes each value, so special characters in the password are escaped rather
        // than breaking the connection string.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = connection.Server,
            Port = connection.Port,
            Username = connection.Username,
            Password = connection.Password,
            Database = connection.Database
        };
        return new NpgsqlConnection(builder.ConnectionString);
    }

    private static SqlConnection CreateSqlServerConnection(ConnectionInfo connection)
    {
        ValidateServerConnection(connection);
        // SQL Server takes the port inside DataSource as "host,port", for example "dbhost,1433";
        // no other options are set.
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = $"{connection.Server},{connection.Port}",
            InitialCatalog = connection.Database,
            UserID = connection.Username,
            Password = connection.Password
        };
        return new SqlConnection(builder.ConnectionString);
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one message is reported; an empty
    /// password is rejected, so logins without a password cannot be used here.
    /// </summary>
    private static void ValidateServerConnection(ConnectionInfo connection)
    {
        if (string.IsNullOrWhiteSpace(connection.Server))
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.DatabaseServerRequired"));
        }

        if (connection.Port is <= 0 or > 65535)
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.DatabasePortRequiredValid"));
        }

        if (string.IsNullOrWhiteSpace(connection.Database))
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.DatabaseNameRequired"));
        }

        if (string.IsNullOrWhiteSpace(connection.Username))
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.DatabaseUsernameRequired"));
        }

        if (string.IsNullOrWhiteSpace(connection.Password))
        {
            throw new InvalidOperationException(LocalizationService.Tr("Errors.DatabasePasswordRequired"));
        }
    }
}
