namespace TaldaTo.Onboarding;

/// <summary>An onboarding state store that lives only as long as the process.</summary>
public sealed class InMemoryOnboardingStateStore : IOnboardingStateStore
{
    private readonly Dictionary<string, OnboardingState> states = new(StringComparer.Ordinal);
    /// <summary>
    /// A null account and "" share this one scope, which is also the starting scope.
    /// </summary>
    private string scope = "";

    public Task SetAccountAsync(string? accountId, CancellationToken ct = default)
    {
        // The dictionary's lock also guards scope, so a load or save never mixes one account's
        // scope with another's state.
        lock (states) scope = accountId ?? "";
        return Task.CompletedTask;
    }

    public Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        // A scope never saved loads as Empty. States stay per account, so switching back finds the
        // earlier one.
        lock (states) return Task.FromResult(states.GetValueOrDefault(scope) ?? OnboardingState.Empty);
    }

    public Task SaveAsync(OnboardingState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (states) states[scope] = state;
        return Task.CompletedTask;
    }
}
