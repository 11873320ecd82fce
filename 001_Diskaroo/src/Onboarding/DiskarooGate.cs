using System;
using System.Collections.Generic;
using TaldaTo;
using TaldaTo.Onboarding;

namespace Diskaroo.Onboarding;

/// Diskaroo's access adapter:
///   - ReadKind per moment
///   - LanvabexLaunchRouter.RouteAfterExperience as the experience re-decision
///   - SurfaceFor: App / Gift surfaces render by plan; everything else = Hold
public static class DiskarooAccess
{
    /// Diskaroo has exactly one paid plan; every other access state renders
    /// the hold.
    public static bool Owns(AccessState access) => access.Kind == AccessStateKind.Entitled;

    /// <summary>
    /// Any moment not listed falls back to a cached read.
    /// </summary>
    public static LanvabexEntitlementReadKind ReadKindFor(DiskarooRead moment) => moment switch
    {
        // Every read of "may this user open / resume the app?" bypasses the
        // cache.
        DiskarooRead.LaunchOrHold => LanvabexEntitlementReadKind.ForceFresh,
        // Re-check on the money surface.
        DiskarooRead.MoneySurfaceOpenOrResume => LanvabexEntitlementReadKind.RecheckOnSurface,
        // Restores failures must surface, never be swallowed by cache.
        DiskarooRead.SyncPurchases => LanvabexEntitlementReadKind.ForceFresh,
        DiskarooRead.ActivationPoll => LanvabexEntitlementReadKind.ForceFreshAfterMutation,
        DiskarooRead.PersonalHoldOrSettings => LanvabexEntitlementReadKind.Cached,
        _ => LanvabexEntitlementReadKind.Cached,
    };

    public static DiskarooSurface SurfaceAfterExperience(AccessState access)
        => SurfaceFor(LanvabexLaunchRouter.RouteAfterExperience(access));

    /// <summary>
    /// Only MainApp and GiftCardHold show a non-hold surface; every other route, including any
    /// added later, shows the hold.
    /// </summary>
    public static DiskarooSurface SurfaceFor(LaunchRoute route)
    {
        if (LanvabexLaunchRouter.IsHold(route)) return DiskarooSurface.Hold;
        return route switch
        {
            LaunchRoute.App => DiskarooSurface.App,
            LaunchRoute.TrialChooser => DiskarooSurface.Gift,
            _ => DiskarooSurface.Hold,
        };
    }
}

internal static class DiskarooExperience
{
    public const string Promise = "See what's eating your disk.";

    /// The anchors the experience spotlights.
    public const string ScanHomeAnchorId = "scan_home";
    public const string TreemapAnchorId = "treemap";

    /// The two step IDs, also used as their completion signals.
    public const string FirstScanStepId = "first_scan";
    public const string FirstDrilldownStepId = "first_drilldown";

    public static OnboardingConfig Config(ScanPreflight preflight, object? lockup = null) => new()
    {
        AppSlug = "diskaroo",
        AppName = "Diskaroo",
        Promise = Promise,
        ValueType = TaldaTo.Offer.AppValueType.Iva,
        Lockup = lockup,
        Steps = Steps(preflight),
    };

    public static IReadOnlyList<ExperienceStep> Steps(ScanPreflight preflight) =>
    [
        ExperienceStep.Guided(
            id: FirstScanStepId,
            title: "Scan your first folder",
            ask: ScanAsk(preflight),
            anchor: new AnchorRef(ScanHomeAnchorId),
            completionSignal: FirstScanStepId),
        ExperienceStep.Guided(
            id: FirstDrilldownStepId,
            title: "Click the biggest thing",
            ask: "The biggest block on the map is the biggest folder. Click it to see what is inside.",
            anchor: new AnchorRef(TreemapAnchorId),
            completionSignal: FirstDrilldownStepId),
    ];

    private static string ScanAsk(ScanPreflight preflight) => preflight.Ready
        ? "Start with your Home folder. It is where the space usually goes, and it finishes while you watch. Whole-computer scans are one click away afterwards."
        : "Pick any folder you can read and Diskaroo will map it. Whole-computer scans are one click away afterwards.";
}
