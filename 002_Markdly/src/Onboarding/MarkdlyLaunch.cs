using TaldaTo;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Translates the shared account machinery's answers into the launch
/// decision (spec v1.13.1 "Launch routing").
/// </summary>
/// <remarks>
/// Routing itself is the library's <see cref="LanvabexLaunchRouter"/> rule;
/// this decides when the question may be asked at all. Until the account
/// service has answered, the launch is held instead.
/// </remarks>
public static class MarkdlyLaunch
{
    /// <summary>
    /// A null restore means the account service has not answered yet, so the launch holds rather
    /// than routing. Passing false for the fourth argument keeps it off whatever the library would
    /// otherwise read there.
    /// </summary>
    public static LaunchRoute RouteFor(
        RestoreResult? restore,
        AccessState access,
        OnboardingState state,
        bool hasExperienceSteps)
    {
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(state);

        // Only a real restore answer may reach the router; routing on a missing one could open the
        // editor or the sign-in before the account is known.
        if (restore is not null)
        {
            return LanvabexLaunchRouter.Route(restore, access, state, false, hasExperienceSteps);
        }

        // No restore answer yet: the hold state.
        return LaunchRoute.Hold;
    }

    // ── The raw form the launch asks through (v1.14.3) ────────────────
    //
    // The same decision, asked from the raw account facts through the
    // library's LaunchInputs rule.

    /// <summary>
    /// The library route, asked through <see cref="LanvabexLaunchRouter"/>
    /// with the raw account facts.
    /// </summary>
    public static LaunchRoute RouteFor(in AccountFacts facts, OnboardingState state, bool hasExperienceSteps)
    {
        // facts is a struct passed by in, so only the reference-type state needs a null check.
        ArgumentNullException.ThrowIfNull(state);

        // An account service that never arrived, or a restore the service
        // never answered (grace timeout, errored read — v1.13.2), is the
        // hold state on every platform: welcome-first requires the question
        // to have actually been asked, and asked on the service that can
        // answer it.
        if (!facts.HasAccountService || !facts.RestoreAnswered)
        {
            // The hold is returned before any access check, so a cached FreePlan or Entitled never
            // opens the editor while the restore is unanswered.
            return LaunchRoute.Hold;
        }

        // Only SignedOut and AccessRejected count as an ended session; SessionStorageUnavailable
        // is routed through its own flag below instead.
        var sessionEnded = facts.SessionState is TaldaToManager.State.SignedOut;

        // Positional order must match LaunchInputs. The fourth argument is fixed at false here
        // too, as in the restore overload.
        var inputs = new LaunchInputs(
            state.FirstRunCompleted,
            sessionEnded,
            facts.Access is AccessStateKind.TrialActive or AccessStateKind.Entitled,
            false,
            state.OnboardingCompleted,
            hasExperienceSteps)
        {
            AccessResolved = facts.Access is not AccessStateKind.Unknown,
            // A session store that could not be read is this device's own
            // trouble and travels separately from the identity server's
            // (v1.13.4), never as a signed-out answer to the account question.
            SessionStorageUnavailable = facts.SessionState is TaldaToManager.State.SessionStorageUnavailable,
        };
        // inputs is passed by ref to the router; it is a local, so nothing else can see what the
        // router does with it.
        return LanvabexLaunchRouter.Route(ref inputs);
    }

    /// <summary>
    /// The hold surface's words, by rule over the facts (v1.14.3): no
    /// account service = the outage wording; an unreadable saved sign-in =
    /// sign in again; an unavailable saved sign-in = its own wording; no
    /// restore answer = checking; otherwise access could not be confirmed.
    /// </summary>
    public static HoldPresentation HoldFor(in AccountFacts facts)
    {
        // The checks run most specific first. A missing service outranks everything, and an
        // unreadable store outranks an unavailable session, so a device showing both is told to
        // sign in again.
        if (!facts.HasAccountService)
        {
            return new HoldPresentation(
                HoldReason.AccountServiceUnavailable,
                AccountServiceUnavailableText,
                OffersSignIn: false,
                OffersRetry: true);
        }
        // Unreadable is the only storage reason that offers sign-in straight away; AsksAgainFirst
        // skips asking again for it.
        if (facts.SessionStorage is StorageReadStatus.Unreadable)
        {
            return new HoldPresentation(
                HoldReason.SessionStorageUnreadable,
                SessionStorageUnreadableText,
                OffersSignIn: true,
                OffersRetry: true);
        }
        if (facts.SessionState is TaldaToManager.State.SessionStorageUnavailable)
        {
            return new HoldPresentation(
                HoldReason.SessionStorageUnavailable,
                SessionStorageUnavailableText,
                OffersSignIn: false,
                OffersRetry: true);
        }
        if (!facts.RestoreAnswered)
        {
            return new HoldPresentation(
                HoldReason.Checking,
                CheckingText,
                OffersSignIn: false,
                OffersRetry: true);
        }
        // Reached only when the service answered and storage is fine, yet the router still held.
        // Sign-in is offered because access may belong to another account.
        return new HoldPresentation(
            HoldReason.AccessUnconfirmed,
            AccessUnconfirmedText,
            OffersSignIn: true,
            OffersRetry: true);
    }

    /// <summary>
    /// Whether the hold's sign-in path asks again before presenting the
    /// account screen (v1.14.3). A corrupted saved-token store is the
    /// exception — the token is gone, so asking again can only end in a
    /// refusal (v1.14.4).
    /// </summary>
    public static bool AsksAgainFirst(HoldReason reason)
        => reason is not HoldReason.SessionStorageUnreadable;

    public const string CheckingText = "Checking your account…";
    public const string AccountServiceUnavailableText = "We can't reach your account right now.";
    public const string SessionStorageUnavailableText = "We can't read your saved sign-in right now.";
    public const string SessionStorageUnreadableText = "Your saved sign-in on this PC can't be read anymore. Sign in again to keep using Markdly.";
    public const string AccessUnconfirmedText = "We can't confirm your access right now.";
    public const string TryAgainText = "Try again";
}

/// <summary>
/// The raw account answers the launch routes and words its hold from
/// (v1.14.3).
/// </summary>
public readonly record struct AccountFacts(
    bool HasAccountService,
    bool RestoreAnswered,
    TaldaToManager.State SessionState,
    StorageReadStatus SessionStorage,
    AccessStateKind Access);

/// <summary>
/// The hold surface's words, by rule over the facts (v1.14.3). The
/// platforms render <see cref="Message"/> and the two booleans verbatim;
/// none of them carry their own copy of the wording.
/// </summary>
public sealed record HoldPresentation(
    HoldReason Reason,
    string Message,
    bool OffersSignIn,
    bool OffersRetry);
