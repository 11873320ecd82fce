namespace TaldaTo;

/// <summary>The screen the app opens on at launch.</summary>
public enum LaunchRoute
{
    App,
    Offer,
    SignIn,
    Welcome = 3,
    SignInAccountAware,
    ConsentConfirm,
    Experience,
    Hold,
    /// <summary>A value of its own (it once shared Offer's 1), so a switch can tell the two apart.</summary>
    TrialChooser,
}

/// <summary>The result of restoring a stored session.</summary>
public enum RestoreOutcome
{
    NoSession,
    SignedIn,
    SignedInOffline,
    SessionInvalidated,
    NetworkUnavailableNoAccount,
    StorageUnavailable,
}

/// <summary>The result of reading a stored value.</summary>
public enum StorageReadStatus
{
    Missing,
    Found,
    Unavailable,
    Unreadable,
}
