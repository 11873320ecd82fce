namespace Stickily.Models;

/// <summary>Where a sticki stands with the server.</summary>
public enum SyncState
{
    /// <summary>
    /// LocalOnly means the sticki has not been sent to the server yet.
    /// </summary>
    LocalOnly,
    Uploading,
    Synced,
    Failed,
}
