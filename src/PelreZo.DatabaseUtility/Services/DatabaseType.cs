namespace PelreZo.DatabaseUtility.Services;

/// <summary>The backends, named as in <c>ConnectionInfo.DbType</c>.</summary>
internal enum DatabaseType
{
    Sqlite,
    MySql,
    Postgres,
    SqlServer
}
