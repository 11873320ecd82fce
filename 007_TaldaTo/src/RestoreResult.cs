namespace TaldaTo;

/// <summary>What restoring the stored session found.</summary>
public sealed record RestoreResult(
    RestoreOutcome Outcome,
    TaldaToAccount? Account,
    bool AccessResolved = false,
    bool StorageUnreadable = false);
