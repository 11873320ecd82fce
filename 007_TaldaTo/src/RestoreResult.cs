namespace TaldaTo;

/// <summary>What restoring the stored session found.</summary>
public sealed record RestoreResult(
    RestoreOutcome Outcome,
    TaldaToAccount? Account,
    bool AccessResolved = false,
    bool StorageUnreadable = false)
{
    /// <summary>A session to work with, online or offline.</summary>
    public bool IsUsableSession => Outcome is RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline;

    /// <summary>Only signing in again helps: no session, one the service ended, or a saved sign-in that can no longer be read.</summary>
    public bool RequiresSignIn => Outcome is RestoreOutcome.NoSession or RestoreOutcome.SessionInvalidated
        || (Outcome == RestoreOutcome.StorageUnavailable && StorageUnreadable);
}
