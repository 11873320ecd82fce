using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// The one-time translation from the two booleans Markdly kept in its settings into the guide's record: an install that has seen the welcome,
/// or was purchased, has completed its first run.
/// </summary>
public static class OnboardingStateMigration
{
    /// <summary>
    /// Applies the settings bits to <paramref name="loaded"/> and returns the record to write, or <paramref name="loaded"/> itself when there is
    /// nothing to apply.
    /// </summary>
    public static OnboardingState Apply(OnboardingState loaded, bool hasSeenWelcome, bool isPurchased)
    {
        ArgumentNullException.ThrowIfNull(loaded);

        // Either settings bit is enough; only when both are false is there nothing to translate.
        if (!hasSeenWelcome && !isPurchased)
        {
            return loaded;
        }

        // Returning the same instance lets the caller tell that no write is needed.
        if (loaded.FirstRunCompleted)
        {
            return loaded;
        }

        // This only ever sets FirstRunCompleted, never clears it, so applying it again changes
        // nothing.
        return loaded with { FirstRunCompleted = true };
    }
}
