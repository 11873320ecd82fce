namespace TaldaTo;

/// <summary>Why the access state is read. <see cref="Cached"/>, <see cref="CacheFirst"/> and <see cref="Current"/>
/// answer from the verified cache when it holds a verdict; every other kind asks the service and falls back to the
/// cache only when the service cannot be reached.</summary>
public enum LanvabexEntitlementReadKind
{
    Auto,
    Cached,
    CacheFirst,
    Current,
    Fresh,
    ForceFresh,
    ForceRefresh,
    ForceFreshAfterMutation,
    PostAuth,
    Reliable,
    Confirm,
    ConfirmOnOpen,
    Checkout,
    Authoritative,
    AuthoritativeRead,
    TrialStart,
    TrialExtension,
    SelectionCompletion,
    Responsive,
    Reconcile,
    RecheckOnSurface,
    OnOpen,
    Lifecycle,
    GateRoute,
    Explicit,
}
