namespace TaldaTo;

/// <summary>An onboarding pass the service issued for this install, and until when it lets the app open.</summary>
public sealed record OnboardingPassState(bool Active, DateTimeOffset? ExpiresAt)
{
    public bool IsActiveAt(DateTimeOffset at) => Active && ExpiresAt is { } expires && expires > at;
}
