namespace TaldaTo;

public enum ActivationPollOutcome { Unavailable, Pending, Ready, Throttled }

/// <summary>One read of a purchase's activation: ready, still pending, throttled (wait <see cref="RetryAfter"/>),
/// or no answer.</summary>
public sealed record ActivationPollRead(ActivationPollOutcome Outcome, TimeSpan RetryAfter = default)
{
    public static ActivationPollRead Unavailable() => new(ActivationPollOutcome.Unavailable);
}
