using TaldaTo.Offer;
using TaldaTo.Onboarding;
using NorlaTo.Models;
using NorlaTo.Services;

namespace NorlaTo.Onboarding;

/// <summary>
/// NorlaTo's experience content for the package's sign-in journey
/// (LANVABEX_ONBOARDING_VIEW_CONTRACT). The PACKAGE builds the surfaces and runs
/// the permission-aware flow; this supplies the steps and their copy.
/// </summary>
internal static class NorlaToExperience
{
    /// <summary>
    /// Handed to the package as the app's promise line in the onboarding configuration.
    /// </summary>
    public const string Promise = "Screenshots and recordings that look right the first time.";

    // The overlay anchor the first-capture step spotlights.
    public const string CaptureAnchorId = "capture_now";

    // Step ids the widget's overlay finishes its spotlight on.
    public const string PermissionStepId = "screen_capture";
    /// <summary>
    /// Also used as the guided step's dismiss prefix, so renaming it changes which overlay events
    /// end the step.
    /// </summary>
    public const string FirstCaptureStepId = "first_capture";

    /// <summary>
    /// The onboarding configuration handed to the package: app identity, promise,
    /// value type, the optional lockup and the steps below.
    /// </summary>
    public static OnboardingConfig Config(AppSettings settings, CapturePreflight preflight,
                                          object? lockup = null) => new()
    {
        AppSlug = "norlato",
        AppName = "NorlaTo",
        Promise = Promise,
        ValueType = AppValueType.Rva,
        OfferSetupsOnDesktop = NorlaToOffers.OfferSetupsOnDesktop,
        Lockup = lockup,
        Steps = Steps(settings, preflight)
    };

    /// The package onboarding journey: buttoned permission, first capture.
    public static bool HasSteps => true;

    /// <summary>
    /// The package onboarding steps. Permission uses
    /// the package's button + guidance rule; the first-capture
    /// guided step waits on the overlay's capture anchor.
    /// </summary>
    public static IReadOnlyList<TaldaTo.Onboarding.ExperienceStep> Steps(
        AppSettings settings, CapturePreflight preflight) =>
    [
        TaldaTo.Onboarding.ExperienceStep.Permission(
            id: PermissionStepId,
            headline: "Screen capture on Linux",
            permissionId: PermissionStepId,
            body: preflight.Explainer,
            // A desktop entry is what makes Allow rememberable and what
            // lets capture notifications carry NorlaTo's icon.
            offerDesktopEntry: true),

        TaldaTo.Onboarding.ExperienceStep.Guided(
            id: FirstCaptureStepId,
            title: "Take your first screenshot",
            ask: GuidedAsk(settings),
            anchor: new TaldaTo.Onboarding.AnchorRef(CaptureAnchorId),
            completionSignal: FirstCaptureStepId,
            hotkey: new TaldaTo.Onboarding.HotkeyRef(settings.HotkeyMain)),
    ];

    /// <summary>
    /// The first-capture ask. Wayland gets the extra sentence rather than running the
    /// onboarding step differently: the capture works, but nothing explained why the
    /// desktop was prompting, and saying so up front frames the prompt as the desktop's
    /// rather than something wrong.
    /// </summary>
    private static string GuidedAsk(AppSettings settings)
    {
        // One derivation, so the bind line and the recovery dialog's clipboard can
        // never disagree about what Settings runs.
        string target = new HotkeyService().SuggestedCaptureCommand;

        // Decided from the live environment rather than from the preflight record, so it matches
        // the session the app is actually running in.
        return CapturePreflight.IsWaylandSession
            ? $"Pick any part of your screen. Your desktop will ask you to allow the capture the first time. Later, bind {settings.HotkeyMain} to `{target}` in your keyboard settings."
            : $"Pick any part of your screen. Later, bind {settings.HotkeyMain} to `{target}` in your keyboard settings.";
    }
}
