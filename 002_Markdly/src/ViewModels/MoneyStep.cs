namespace Markdly.ViewModels;

/// <summary>
/// Which canvas the money screen is showing: the trial chooser, the offers,
/// the trial expiry hand-off, the final paywall, or the free-window reminder.
/// </summary>
public enum MoneyStep
{
    /// <summary>Welcome, then the trial choice.</summary>
    TrialChooser,

    /// <summary>The offers side by side.</summary>
    Offers,

    /// <summary>"Your trial has ended" before the final paywall.</summary>
    TrialExpiry,

    /// <summary>One offer, one button.</summary>
    FinalPaywall,

    /// <summary>The free-window reminder.</summary>
    Nudge,
}
