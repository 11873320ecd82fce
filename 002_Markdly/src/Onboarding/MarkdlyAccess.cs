using TaldaTo;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Markdly's reading of a resolved launch and access state — the glue
/// the host consults to route the user and to take the editor out of
/// reach while a hold stands. The money routing itself lives on the
/// toolkit's <see cref="MoneySurfaceRouter"/>; the gate is
/// editor-specific, so it stays here.
/// </summary>
internal static class MarkdlyAccess
{
    /// <summary>Whether the editor is held out of reach, and under which
    /// hold — onboarding or lapsed.</summary>
    internal static (bool onboarding, bool lapsed) Gate(AccessState access) =>
        access.Kind switch
        {
            AccessStateKind.Unentitled => (true, false),
            AccessStateKind.TrialExpired => (false, true),
            _ => (false, false)
        };

    /// <summary>
    /// Where a resolved launch route and access state send the user —
    /// the decision behind the host's gate, kept here so it is
    /// unit-testable.
    /// </summary>
    internal static GateDestination Destination(
        LaunchRoute route, AccessState access) =>
        route switch
        {
            LaunchRoute.App => GateDestination.App,

            // A hold is checked before the money surfaces.
            _ when LanvabexLaunchRouter.IsHold(route) => GateDestination.Hold,

            // The money surfaces — trial chooser, expiry chooser or
            // final wall; otherwise the access gate decides.
            _ => TaldaTo.Onboarding.MoneySurfaceRouter.For(access) switch
            {
                MoneySurface.TrialChooser => GateDestination.TrialChooser,
                MoneySurface.ExpiryChooser => GateDestination.ExpiryChooser,
                MoneySurface.FinalWall => GateDestination.FinalWall,
                _ => Gate(access) is { onboarding: false, lapsed: false }
                    ? GateDestination.App
                    : GateDestination.Hold
            }
        };
}
