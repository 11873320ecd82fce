namespace TaldaTo.Onboarding;

/// <summary>Why the launch holds instead of routing: what the hold screen words and offers.</summary>
public enum HoldReason
{
    /// <summary>The restore has not answered yet.</summary>
    Checking,
    /// <summary>The check ran on past its time without an answer.</summary>
    CheckStalled,
    AccountServiceUnavailable,
    /// <summary>The saved sign-in could not be read right now.</summary>
    SessionStorageUnavailable,
    /// <summary>The saved sign-in is gone for good: only signing in again helps.</summary>
    SessionStorageUnreadable,
    /// <summary>The service answered, but access could not be confirmed.</summary>
    AccessUnconfirmed,
}
