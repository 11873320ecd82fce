namespace SayCopyPaste.ViewModels;


/// <summary>Presentation flags for v0.10 Account cards.</summary>
public sealed record AccountCardsState(
    bool ShowCrossApp,
    string CrossAppHeadline,
    bool ShowPortfolio,
    string PortfolioSignedInAs,
    bool ShowPortfolioSignedInAs,
    string PortfolioCrossAppLine,
    bool ShowPortfolioCrossAppLine,
    bool ShowTrial,
    string TrialLine,
    bool ShowManageSubscription);
