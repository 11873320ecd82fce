using TaldaTo;
using TaldaTo.Onboarding;

namespace SayCopyPaste.Services;

/// <summary>
/// Startup auth facts, derived from manager state alone.
/// </summary>
public readonly record struct LaunchSessionFacts(
    bool SignedIn,
    bool SessionHeld,
    bool SessionUnreadable,
    AccessState? ResolvedAccess)
{
    /// <summary>
    /// Whether <see cref="ResolvedAccess"/> is present and does not route to a hold;
    /// missing ⇒ <c>false</c>.
    /// </summary>
    public bool AccessResolved => ResolvedAccess is { } v
        && !LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterExperience(v));

    /// <summary>
    /// Convenience for single-surface apps (where app UI implies entitlement). A
    /// multi-surface app computes core access per surface instead.
    /// </summary>
    public bool Entitled => ResolvedAccess is { Kind: AccessStateKind.Entitled or AccessStateKind.TrialActive };

    /// <summary>
    /// Snapshot of manager state at call time; it does not track later changes.
    /// </summary>
    public static LaunchSessionFacts From(TaldaToManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        var state = manager.CurrentState;
        // Held means a session exists without a usable account: locked on e-mail, or offline with
        // no account loaded.
        var held = state is TaldaToManager.State.SessionStorageUnavailable
            || (state is TaldaToManager.State.SignedInOffline && manager.Account is null);
        var signedIn = manager.IsSignedInOrOffline;
        var held2 = held;
        // Unreadable is only ever true for a held session, so an unavailable store alone does not
        // flag it.
        var unreadable = held && manager.SessionStorageStatus == StorageReadStatus.Unavailable;
        // Access is null until the manager has a verdict, which makes AccessResolved and Entitled
        // both false.
        var resolved = manager.HasResolvedAccessVerdict ? manager.AccessState : (AccessState?)null;
        return new LaunchSessionFacts(signedIn, held2, unreadable, resolved);
    }
}
