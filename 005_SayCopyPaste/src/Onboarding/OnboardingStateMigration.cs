using TaldaTo.Onboarding;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// Reconciles the onboarding store's progress flags against the app's existing boolean
/// settings, so a completion that already landed keeps its place in the new state however it
/// landed.
/// </summary>
internal static class OnboardingStateMigration
{
    /// <summary>
    /// The state to write back for the current legacy flags, or the same instance unchanged when
    /// nothing would change.
    /// </summary>
    /// <param name="state">What <see cref="IOnboardingStateStore.LoadAsync"/> just returned.</param>
    /// <param name="legacyOnboardingCompleted">
    /// The <c>OnboardingCompleted</c> setting.
    /// </param>
    /// <param name="legacyDemoCompleted">
    /// The <c>DemoCompletedOnUpdate</c> setting.
    /// </param>
    /// <remarks>
    /// A row that only a seed could have written becomes a completed first run. Otherwise only
    /// <c>FirstRunCompleted</c> is reconciled, and it is one-way: either legacy flag sets it, and
    /// nothing here ever clears it.
    /// </remarks>
    public static OnboardingState Apply(
        OnboardingState state,
        bool legacyOnboardingCompleted,
        bool legacyDemoCompleted)
    {
        // A null load is treated as a fresh start rather than an error.
        if (state is null) return OnboardingState.Empty;
        if (WasMarkedCompleteBySeed(state))
        {
            // A seeded row keeps its flags for first run but drops OnboardingCompleted and the
            // current step, so the walkthrough counts as not yet finished and starts with no step.
            return state with
            {
                FirstRunCompleted = true,
                OnboardingCompleted = false,
                CurrentStep = null,
            };
        }

        // FirstRunCompleted is in the OR, so a true value stays true whatever the legacy flags
        // say. For example, stored false with legacy onboarding true gives true and a new state;
        // stored true with both legacy flags false gives true and returns the same instance.
        var anyCompletionKnown = state.FirstRunCompleted ||
                                 legacyOnboardingCompleted ||
                                 legacyDemoCompleted;
        return anyCompletionKnown == state.FirstRunCompleted
            ? state
            : state with { FirstRunCompleted = anyCompletionKnown };
    }

    /// <summary>
    /// True for a completed row with no start time and no completed or skipped steps: nothing
    /// ever started or passed a step here.
    /// </summary>
    public static bool WasMarkedCompleteBySeed(OnboardingState state) =>
        state is { OnboardingCompleted: true, StartedAt: null }
        and { CompletedStepIds.Count: 0, SkippedStepIds.Count: 0 };
}
