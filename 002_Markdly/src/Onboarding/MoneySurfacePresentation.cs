using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Decides how the editor's shared surface fronts money screens
/// (model v1.13.14).
/// </summary>
internal static class MoneySurfacePresentation
{
    /// <summary>
    /// A purchase or loading window the editor opened on the writer's own
    /// ask — nudge taps and the app menu's Subscribe.
    /// </summary>
    internal static bool IsDeliberate(OnboardingSurfaceKind surface, OffersOrigin origin)
        => surface == OnboardingSurfaceKind.Nudge
            || (surface == OnboardingSurfaceKind.Offers
                && origin is OffersOrigin.InApp or OffersOrigin.Nudge);

    /// <summary>
    /// Whether an open screen should outlive the editor stepping aside:
    /// a deliberate window the person opened from the editor while access
    /// is in one of the money states.
    /// </summary>
    internal static bool Preserves(AccessStateKind access, OnboardingSurfaceKind surface, OffersOrigin origin)
        => access is AccessStateKind.Entitled or AccessStateKind.TrialActive
            && IsDeliberate(surface, origin);

    /// <summary>
    /// Whether a closing window means quitting. Only a
    /// person closing a stand-alone, hard-blocked money surface that the
    /// app does not own, that has not settled, and whose shutdown is not
    /// already explicit ends the app (<c>ShutdownIsExplicit</c>, v1.14.2).
    /// </summary>
    internal static bool ClosingQuits(bool ownedByApp, bool settled, bool hardBlocked, bool shutdownIsExplicit)
        => !ownedByApp && !settled && hardBlocked && !shutdownIsExplicit;

    /// <summary>
    /// Closing a stand-alone money screen quits only once the editor has
    /// stepped aside, the person closed it, and access is hard-blocked.
    /// </summary>
    internal static bool ClosingStandAloneScreenQuits(bool editorSteppedAside, bool closedByPerson, bool hardBlocked)
        => editorSteppedAside && closedByPerson && hardBlocked;

    /// <summary>
    /// The surface runs on its own only for a declared blocker the person
    /// did not close.
    /// </summary>
    internal static bool FrontsOnItsOwn(bool hardBlocked, bool closedByPerson)
        => hardBlocked && !closedByPerson;

    /// <summary>
    /// The shared window may front once it is open — but never while the
    /// first run's welcome is still underway.
    /// </summary>
    internal static bool WindowMayFront(bool windowOpened, bool firstRunUnderway)
        => windowOpened && !firstRunUnderway;

    /// <summary>
    /// Where the editor's step-aside rule stands: on the
    /// sign-in route the editor always steps aside. Off that route it
    /// steps aside once the account has answered into one of the session
    /// states the library has not ruled on.
    /// </summary>
    internal static bool EditorStepsAside(bool opensOnSignIn, bool accountAnswered, TaldaTo.TaldaToManager.State session)
        => opensOnSignIn
            || (accountAnswered
                && session is TaldaTo.TaldaToManager.State.SessionStorageUnavailable
                   or TaldaTo.TaldaToManager.State.SignedIn);
}
