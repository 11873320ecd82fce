/*
 * Defines the enums and the two interfaces that onboarding code shares: access states, step sizes
 * and outcomes, chooser choices, where to go after sign-in, and the sink and host that a run talks
 * to.
 */
namespace TaldaTo.Onboarding;

public enum AccessStateKind
{
    Unknown,
    Entitled,
    TrialActive,
    TrialExpired,
    OnboardingPass,
    Unentitled,
    ReconnectRequired,
}

public enum CrossDeviceTarget { Desktop, Mobile }

public enum DesktopPlatform { Unspecified, Mac, Windows, Linux }

public enum ExperienceStepKind { Card, Guided, Permission, CrossDevice }

/// <summary>
/// IncompleteNotCounted ends a run that was never really seen (its window closed unseen, a sign-out): it is not
/// recorded as an abort.
/// </summary>
public enum ExperienceStepOutcome { Completed, Skipped, Aborted, IncompleteNotCounted }

public enum MoneySurface { None, TrialChooser, ExpiryChooser, FinalWall }

public enum OffersOrigin { Chooser, Nudge, Expiry, Chip, Final, InApp, Direct }

public enum OnboardingRunOutcome { Completed, Empty, Aborted }

public enum OnboardingStepSize { Welcome, Chooser, Experience, Offers }

public enum PostAuthDestination { Experience, App, TrialChooser, Hold }

public enum TrialChooserChoice { SeeOffers, TryNow, ClaimGift }

public enum TrialExpiryChoice { SeeOffers, Extend }

public enum TrialNudgeChoice { Plans, KeepTrying }

public interface IJourneySink
{
    void Capture(string step, IReadOnlyDictionary<string, object> props);
}

public interface IOnboardingHost
{
    void Resize(OnboardingStepSize size);
    /// <summary>
    /// The host reports how a presented step ended through the returned outcome, and it takes a
    /// token so that the presentation can be cancelled.
    /// </summary>
    Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct);
    Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct);
    /// <summary>
    /// The nullable return means the host can give no frame for an anchor, so callers must handle
    /// null.
    /// </summary>
    AnchorRect? AnchorFrame(AnchorRef anchor);
    void Dismiss();
}
