using PelreZo.DatabaseUtility.Models;

namespace PelreZo.DatabaseUtility.Services;

/// <summary>Prepares a destination server so that a restore can write into it.</summary>
internal interface IRestoreDestinationCompatibilityHandler
{
    bool CanHandleRestoreDestination(ConnectionInfo destination);

    /// <summary>Returns null when the restore can go on, else a translated message that says why not.</summary>
    Task<string?> EnsureRestoreCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress);
}
