namespace TaldaTo;

/// <summary>Which trial the account runs; None (0) is no trial, so a default value never reads as one.</summary>
public enum LanvabexTrialKind { None, Active, NoCardPremium24h, NoCardActiveUse }
