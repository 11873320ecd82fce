namespace TaldaTo.OAuthClient;

/// <summary>Which provider the sign-in page should start with.</summary>
public enum ProviderHint { Apple, Google, Email }
