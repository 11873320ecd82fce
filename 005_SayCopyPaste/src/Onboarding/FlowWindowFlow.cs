using TaldaTo;
using TaldaTo.Onboarding;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// Builds the onboarding flow the first-run windows share.
/// </summary>
internal static class FlowWindowFlow
{
    /// <summary>
    /// Builds the flow from its config, host, signals, journey, store and storage; the store and
    /// the storage must be present.
    /// </summary>
    public static OnboardingFlow Build(
        OnboardingConfig config,
        IOnboardingHost host,
        OnboardingSignals signals,
        LanvabexJourney journey,
        IOnboardingStateStore store,
        ILanvabexStorage storage)
    {
        // Only the store and the storage are checked here; the other arguments go to the flow as
        // given.
        ArgumentNullException.ThrowIfNull(store);
        // Checking here makes a missing store or storage fail at build time with the parameter's
        // name, instead of later inside the flow.
        ArgumentNullException.ThrowIfNull(storage);
        return new OnboardingFlow(config, host, signals, journey, store, storage);
    }
}
