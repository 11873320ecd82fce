namespace Stickily.Services;

/// <summary>How a share attempt ended.</summary>
public enum ShareOutcome
{
    Ok,
    /// <summary>
    /// NotSynced, Offline and SignedOut are each their own outcome, apart from a general Failed.
    /// </summary>
    NotSynced,
    Offline,
    SignedOut,
    Failed,
}
