namespace Diskaroo.Onboarding;

/// <summary>Surface this app can host.</summary>
public enum DiskarooSurface
{
    /// <summary>
    /// One value per surface the app can host.
    /// </summary>
    App,
    Gift,
    Hold,
}

/// <summary>The money surface a gated-reader routes through.</summary>
public enum DiskarooRead
{
    /// <summary>
    /// Names the route a gated reader takes through the money surface.
    /// </summary>
    MoneySurfaceOpenOrResume,
    SyncPurchases,
    ActivationPoll,
    LaunchOrHold,
    PersonalHoldOrSettings,
}
