using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Couples the state store to whichever identity is currently signed in,
/// so every step its value has to be read is also a step that says who is
/// asking.
/// </summary>
/// <remarks>
/// The binding works out which account the state store is scoped to, and
/// follows the account the running program is actually signed in as.
/// </remarks>
public sealed class OnboardingAccountBinding
{
    private readonly IOnboardingStateStore _store;
    private readonly Func<string?> _signedInAccount;

    /// <summary>
    /// False until something has established whose file this is. Guarding
    /// on the account id being null instead would let a machine holding
    /// no session re-run <see cref="IOnboardingStateStore.SetAccountAsync"/>
    /// with null on every load.
    /// </summary>
    private bool _bound;

    /// <summary>
    /// One gate runs account switches, loads and updates in order, so an update never saves into
    /// the file of an account that was switched away from mid-way.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    public OnboardingState State { get; private set; } = OnboardingState.Empty;

    public OnboardingAccountBinding(IOnboardingStateStore store, Func<string?> signedInAccount)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _signedInAccount = signedInAccount ?? throw new ArgumentNullException(nameof(signedInAccount));
    }

    /// <summary>
    /// The account id this binding is currently stamped against. Null both
    /// before the identity service has answered and on a machine with no
    /// session.
    /// </summary>
    public string? AccountId { get; private set; }

    /// <summary>
    /// Stamps the store against <paramref name="accountId"/> and makes the
    /// loaded state available via <see cref="State"/>. Callable before the
    /// first <see cref="LoadAsync"/>.
    /// </summary>
    public async Task<OnboardingState> BindAsync(string? accountId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await SetAccountAsync(Normalize(accountId), ct).ConfigureAwait(false);
            return State = await _store.LoadAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads state, first following the signed-in account if it has moved.
    /// </summary>
    public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FollowSignedInAccountAsync(ct).ConfigureAwait(false);
            return State = await _store.LoadAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies an immutable change to the account's state, saving it only
    /// when it differs from what was loaded.
    /// </summary>
    public async Task<OnboardingState> UpdateAsync(
        Func<OnboardingState, OnboardingState> change,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FollowSignedInAccountAsync(ct).ConfigureAwait(false);
            var current = await _store.LoadAsync(ct).ConfigureAwait(false);
            // A change returning null is treated as no change; nothing is saved and State stays as
            // loaded.
            var next = change(current) ?? current;
            // Record equality skips the write when nothing changed, for example when marking an
            // already completed step.
            if (next != current)
            {
                await _store.SaveAsync(next, ct).ConfigureAwait(false);
            }
            State = next;
            return next;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs inside the gate, so AccountId and _bound are read and written by one caller at a time.
    /// </summary>
    private Task FollowSignedInAccountAsync(CancellationToken ct)
    {
        string? signedInNow;
        try
        {
            signedInNow = Normalize(_signedInAccount());
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The identity service could not be asked (not up yet, or
            // faulted). State is per-account: file the unknown question
            // under no account at all.
            return _bound ? Task.CompletedTask : SetAccountAsync(null, ct);
        }

        // The store is rescoped on the first call or on any change of account, with ids compared
        // after trimming. Signing out moves to null, which is a separate scope from any account.
        return !_bound || !string.Equals(signedInNow, AccountId, StringComparison.Ordinal)
            ? SetAccountAsync(signedInNow, ct)
            : Task.CompletedTask;
    }

    private async Task SetAccountAsync(string? accountId, CancellationToken ct)
    {
        await _store.SetAccountAsync(accountId, ct).ConfigureAwait(false);
        AccountId = accountId;
        _bound = true;
    }

    /// <summary>
    /// Blank and whitespace ids become null, so " " and "" share the no-account file; " abc " and
    /// "abc" share one file.
    /// </summary>
    private static string? Normalize(string? accountId)
        => string.IsNullOrWhiteSpace(accountId) ? null : accountId.Trim();
}
