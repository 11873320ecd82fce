using Markdly.Services;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Which of Settings' plan sections carries the reader's story, as a pure fact. A confirmed purchase is decisive on its own: the owner panel
/// stands and nothing else does.
/// </summary>
public readonly record struct SettingsPlanPresentation(bool OwnerPanel,
                                                       bool PurchasePanel,
                                                       bool Headline,
                                                       bool Breakdown,
                                                       bool TrialTimer,
                                                       bool SeeOffers)
{
    /// <summary>
    /// Purchase wins over access; a subscription shows the purchase panel with the trial timer, and
    /// any other access shows the headline and breakdown instead of the timer.
    /// </summary>
    public static SettingsPlanPresentation For(bool purchased, AccessStateKind access) => purchased
        ? new SettingsPlanPresentation(OwnerPanel: true, PurchasePanel: false, Headline: false, Breakdown: false, TrialTimer: false, SeeOffers: false)
        : access == AccessStateKind.Entitled
            ? new SettingsPlanPresentation(OwnerPanel: false, PurchasePanel: true, Headline: false, Breakdown: false, TrialTimer: true, SeeOffers: true)
            : new SettingsPlanPresentation(OwnerPanel: false, PurchasePanel: true, Headline: true, Breakdown: true, TrialTimer: false, SeeOffers: true);
}
