/*
 * Small rules over an access state: whether a confirmation dismisses into the app, whether the
 * trial chip shows, and when a trial should be rechecked.
 */
using TaldaTo.Onboarding;

namespace Stickily.Services;

internal static class ConfirmOnOpenRule
{
    internal static bool DismissesIntoTheApp(AccessState access, bool deliberatePresentation)
    {
        // Any money surface keeps the user out. Otherwise an unentitled state always dismisses,
        // and other states dismiss only when the confirmation was not deliberately presented.
        if (MoneySurfaceRouter.For(access) != MoneySurface.None)
        {
            return false;
        }

        if (access.Kind == AccessStateKind.Unentitled)
        {
            return true;
        }

        return !deliberatePresentation;
    }
}

internal static class TrialChipVisibility
{
    internal static bool Shows(AccessState access) =>
        access.Kind == AccessStateKind.TrialActive;
}

/// While on trial, re-check access about every 55 seconds.
internal static class TrialReconfirmPolicy
{
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(55);

    internal static bool ShouldReconfirm(AccessState access, DateTimeOffset now, DateTimeOffset? lastReconfirmAt)
    {
        if (!TrialChipVisibility.Shows(access))
        {
            return false;
        }

        // Example: last check at 10s and now at 60s gives 50s and false; at 65s it gives true.
        return !lastReconfirmAt.HasValue || now - lastReconfirmAt.Value >= Interval;
    }
}
