namespace PelreZo.DatabaseUtility.Models;

/// <summary>Settings of one database connection, as entered in a <c>ConnectionCard</c>.</summary>
public sealed record ConnectionInfo
{
    /// <summary>Gets or sets the backend: Sqlite, MySql, Postgres or SqlServer.</summary>
    public string DbType { get; set; } = "Sqlite";

    public string SqlitePath { get; set; } = string.Empty;

    public string Server { get; set; } = string.Empty;

    public int Port { get; set; }

    public string Database { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
