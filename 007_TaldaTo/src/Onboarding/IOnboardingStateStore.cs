namespace TaldaTo.Onboarding;

/// <summary>Where the onboarding state is kept, one record per account (and one for no account).</summary>
public interface IOnboardingStateStore
{
    /// <summary>Scopes later loads and saves to <paramref name="accountId"/>; null is the no-account scope.</summary>
    Task SetAccountAsync(string? accountId, CancellationToken ct = default);

    /// <summary>The scope's state, or <see cref="OnboardingState.Empty"/> when none is stored.</summary>
    Task<OnboardingState> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(OnboardingState state, CancellationToken ct = default);
}
