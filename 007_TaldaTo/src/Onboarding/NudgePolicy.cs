using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>Paces the in-trial nudge: only during a trial with a known start, not before the cadence's first wait,
/// not again within its interval of the last one, and at most once a session.</summary>
public static class NudgePolicy
{
    public static bool ShouldShow(DateTimeOffset now, DateTimeOffset? trialStartedAt, DateTimeOffset? lastNudgeAt,
        bool alreadyShownThisSession, ResolvedOfferScreens.NudgeCadence cadence)
    {
        ArgumentNullException.ThrowIfNull(cadence);
        if (alreadyShownThisSession || trialStartedAt is not { } started || now - started < cadence.FirstAfter)
            return false;
        return lastNudgeAt is not { } last || now - last >= cadence.Every;
    }
}
