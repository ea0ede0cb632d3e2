/*
 * Gives each operation its own result type, built on one generic base. The base's Success and
 * Failure factories create the derived type through its parameterless constructor, so callers get
 * the concrete type back.
 */
namespace PelreZo.DatabaseUtility.Models;

/// <summary>Outcome of an operation with the message shown to the user.</summary>
public abstract class OperationResult<TResult> where TResult : OperationResult<TResult>, new()
{
    public bool IsSuccess { get; init; }

    public string Message { get; init; } = string.Empty;

    public static TResult Success(string message) => new() { IsSuccess = true, Message = message };

    public static TResult Failure(string message) => new() { IsSuccess = false, Message = message };
}

/// <summary>
/// Each derived class adds no members; it only names the result of one operation.
/// </summary>
public sealed class ConnectionTestResult : OperationResult<ConnectionTestResult>;

public sealed class CreateDatabaseResult : OperationResult<CreateDatabaseResult>;

public sealed class MigrationResult : OperationResult<MigrationResult>;

public sealed class BackupResult : OperationResult<BackupResult>;

public sealed class RestoreResult : OperationResult<RestoreResult>;
