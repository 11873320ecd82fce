using TaldaTo;

namespace Stickily.Views;

public partial class ActivationBand
{
    /// <summary>
    /// A ready poll is the service confirming the purchase (Verified); the entitlement itself is where the caller's
    /// poll ends (<see cref="Finish"/>). Any other read is still polling: Unavailable is both the manager's state
    /// before a checkout opens and a read the service could not answer, after which the poll goes on.
    /// </summary>
    private void ApplyState(ActivationPollOutcome outcome)
        => ApplyState(outcome == ActivationPollOutcome.Ready ? ActivationState.Verified : ActivationState.Polling);

    /// <summary>Shows where the caller's poll ended: Entitled, Failed, or Abandoned (hides the band).</summary>
    public void Finish(ActivationState state) => ApplyState(state);
}
