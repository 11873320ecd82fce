using TaldaTo;

namespace Stickily.Views;

public partial class ActivationBand
{
    /// <summary>
    /// A ready poll has the entitlement. Anything else is still polling: Unavailable is both the
    /// manager's state before a checkout opens and a read the service could not answer, after which
    /// the poll goes on.
    /// </summary>
    private void ApplyState(ActivationPollOutcome outcome)
        => ApplyState(outcome == ActivationPollOutcome.Ready ? ActivationState.Entitled : ActivationState.Polling);
}
