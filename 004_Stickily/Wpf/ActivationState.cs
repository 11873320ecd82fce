using TaldaTo;

namespace Stickily.Views;

/// <summary>The stages the activation band shows, read from the manager's activation poll outcome.</summary>
public enum ActivationState
{
    Polling,
    Verified,
    Entitled,
    Failed,
    Abandoned,
}

public partial class ActivationBand
{
    /// <summary>
    /// A pending or throttled poll is still polling, a ready one has the entitlement, and one the
    /// service could not answer has failed.
    /// </summary>
    private void ApplyState(ActivationPollOutcome outcome) => ApplyState(outcome switch
    {
        ActivationPollOutcome.Pending or ActivationPollOutcome.Throttled => ActivationState.Polling,
        ActivationPollOutcome.Ready => ActivationState.Entitled,
        _ => ActivationState.Failed,
    });
}
