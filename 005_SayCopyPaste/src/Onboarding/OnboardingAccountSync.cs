using TaldaTo;
using TaldaTo.Onboarding;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// Keeps the onboarding store bound to the current account and reconciles its progress flags
/// against the app's legacy settings.
///
/// <para><see cref="SetAsync"/> binds the account and, when one is signed in, applies the
/// reconciliation once for it. <see cref="ApplyUpdateDayRuleAsync"/> applies the same
/// reconciliation again on demand.</para>
///
/// <para>One gate serves both passes, so whichever runs last sees every write the other
/// landed.</para>
/// </summary>
internal sealed class OnboardingAccountSync
{
    private readonly IOnboardingStateStore _store;
    private readonly Func<(bool OnboardingCompleted, bool DemoCompleted)> _legacyFlags;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Needed beside CurrentAccountId because null is a real bound value (signed out): without it,
    /// a first SetAsync(null) would be skipped as "unchanged" and the store would never be bound.
    /// </summary>
    private bool _set;

    public OnboardingAccountSync(
        IOnboardingStateStore store,
        Func<(bool OnboardingCompleted, bool DemoCompleted)> legacyFlags)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(legacyFlags);
        _store = store;
        _legacyFlags = legacyFlags;
    }

    /// <summary>
    /// The account last applied, or null when signed out.
    /// </summary>
    public string? CurrentAccountId { get; private set; }

    public async Task SetAsync(string? accountId, CancellationToken ct = default)
    {
        // Blank and whitespace ids collapse to null, so "" and "  " bind as signed out and count
        // as the same account as null.
        var id = string.IsNullOrWhiteSpace(accountId) ? null : accountId;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Ordinal comparison: account ids are matched exactly, with no culture or case
            // folding. Repeating the same account is a no-op, so the reconciliation does not run
            // again on every call.
            if (_set && string.Equals(CurrentAccountId, id, StringComparison.Ordinal)) return;
            await _store.SetAccountAsync(id, ct).ConfigureAwait(false);
            CurrentAccountId = id;
            _set = true;
            // Only a signed-in account gets reconciled; signing out just rebinds the store.
            if (id is not null) await ApplyUpdateDayRuleCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ApplyUpdateDayRuleAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Calls the core directly because the gate is not reentrant; going through SetAsync or
            // this method again while holding it would deadlock.
            await ApplyUpdateDayRuleCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ApplyUpdateDayRuleCoreAsync(CancellationToken ct)
    {
        var current = await _store.LoadAsync(ct).ConfigureAwait(false);
        var (legacyOnboarding, legacyDemo) = _legacyFlags();
        var migrated = OnboardingStateMigration.Apply(current, legacyOnboarding, legacyDemo);
        // Apply returns the same instance when nothing changes, so a reference check is enough to
        // skip a redundant save.
        if (ReferenceEquals(migrated, current)) return;
        await _store.SaveAsync(migrated, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a restore through the manager, then binds the restored account (or, failing that,
    /// the manager's current one). The outcome comes back unchanged.
    /// </summary>
    public static async Task<RestoreResult> RestoreAsync(
        TaldaToManager manager,
        OnboardingAccountSync sync,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(sync);
        var result = await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
        // Falls back to the manager's current account when the restore reports none; when both are
        // null the store is bound as signed out.
        await sync.SetAsync(result.Account?.TaldaToId ?? manager.Account?.TaldaToId, ct)
                  .ConfigureAwait(false);
        return result;
    }
}
