namespace Diskaroo.Onboarding;

/// <summary>The coarse outcome the Diskaroo app uses to pick the post-purchase surface.</summary>
public enum ActivationOutcome
{
    /// <summary>
    /// Tells the app which post-purchase surface to show.
    /// </summary>
    Active,
    PendingRecoverable,
}
