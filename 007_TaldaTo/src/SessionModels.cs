namespace TaldaTo;

/// <summary>The screen the app opens on at launch.</summary>
public enum LaunchRoute
{
    App,
    Offer,
    SignIn,
    /// <summary>
    /// Shares Offer's value 1, so a switch cannot list both and ToString may print either name;
    /// Welcome is then pinned to 3.
    /// </summary>
    TrialChooser = Offer,
    Welcome = 3,
    SignInAccountAware,
    ConsentConfirm,
    Experience,
    Hold,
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
