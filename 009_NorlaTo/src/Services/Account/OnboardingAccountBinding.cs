using TaldaTo.Onboarding;

namespace NorlaTo.Services.Account;

/// <summary>
/// Keeps the onboarding state store bound to the account it was loaded under,
/// so a seen flag does not carry over to whichever identity signs in next.
/// </summary>
/// <remarks>
/// Best-effort: every load re-syncs the store to the current identity first,
/// but the sync and the following read are not one atomic operation.
/// </remarks>
internal sealed class OnboardingAccountBinding
{
    private readonly Func<string?> _currentAccountId;
    private string? _boundAccountId;
    /// <summary>
    /// Separate from _boundAccountId because null is a valid bound identity (signed out); before
    /// the first sync nothing is bound.
    /// </summary>
    private bool _bound;
    /// <summary>
    /// Serializes SyncAsync so two concurrent loads cannot interleave the compare and the rebind.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public OnboardingAccountBinding(IOnboardingStateStore store, Func<string?> currentAccountId)
    {
        Store = store ?? throw new ArgumentNullException(nameof(store));
        _currentAccountId = currentAccountId ?? throw new ArgumentNullException(nameof(currentAccountId));
    }

    public IOnboardingStateStore Store { get; }

    /// <summary>
    /// Re-binds the store to the current identity, but only when the identity
    /// actually changed since the last bind.
    /// </summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var id = Normalize(_currentAccountId());
            // Skip only when already bound to this exact id; the first call always binds, even for
            // null.
            if (_bound && string.Equals(id, _boundAccountId, StringComparison.Ordinal))
                return;
            await Store.SetAccountAsync(id, ct).ConfigureAwait(false);
            // Record the id only after SetAccountAsync succeeds, so a failed rebind is retried on
            // the next sync.
            _boundAccountId = id;
            _bound = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        await SyncAsync(ct).ConfigureAwait(false);
        // Another caller may rebind between the sync and this read, which is why the binding is
        // best-effort.
        return await Store.LoadAsync(ct).ConfigureAwait(false);
    }

    private static string? Normalize(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : id;
}
