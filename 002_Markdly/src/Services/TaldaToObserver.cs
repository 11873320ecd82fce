using System.Text;
using Markdly.Utilities;
using TaldaTo;

namespace Markdly.Services;

/// <summary>
/// Wraps one <see cref="TaldaToManager"/> for one MainWindow. It observes the signed-in
/// account and its snapshot verdicts read-only. Async static factory (CreateAsync) since
/// TaldaToManager.CreateAsync is async. DisposeAsync unsubscribes.
/// </summary>
public sealed class TaldaToObserver : IAsyncDisposable
{
    private readonly TaldaToManager _manager;

    // The manager's persistent store; null when it runs memory-only.
    private readonly ILanvabexStorage? _storage;

    /// <summary>
    /// Account-library version reported to the backend.
    /// </summary>
    public const string TaldaToLibVersion = "0.13.3";

    /// <summary>Account-wide offering gates (markdly_pro, lanvabex_premium, …).</summary>
    public IReadOnlyList<string> AccountEntitlements { get; private set; } = Array.Empty<string>();

    private TaldaToObserver(TaldaToManager manager, ILanvabexStorage? storage)
    {
        _manager = manager;
        _storage = storage;
        // The observer subscribes in the constructor, and DisposeAsync removes these same three
        // handlers.
        _manager.PropertyChanged += OnManagerPropertyChanged;
        _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
        // A second handler on the same event drops account gates on sign-out, so a later user
        // never inherits the previous account's entitlements.
        _manager.PropertyChanged += OnManagerStateChangedClearAccounts;
    }

    public TaldaToManager Manager => _manager;
    public string InstallId => _manager.InstallId;

    /// <summary>
    /// The manager's store, or null when the manager runs memory-only. First-launch bookkeeping
    /// rides on it.
    /// </summary>
    public ILanvabexStorage? Storage => _storage;

    /// <summary>True when first-launch bookkeeping can be stated as a permanent fact on this machine.</summary>
    public bool HasPersistentInstallMetrics => _storage is not null;

    /// <summary>
    /// Marks the first launch. False on a memory-only store, where the fact could not survive the
    /// next launch and is not stated at all.
    /// </summary>
    public Task<bool> TryMarkFirstOpenAsync(CancellationToken ct = default)
        => _storage is null
            ? Task.FromResult(false)
            : LanvabexInstallMetrics.TryMarkFirstOpenAsync(_storage, ct);

    public static async Task<TaldaToObserver> CreateAsync(
        string installId,
        TimeSpan restoreBudget,
        CancellationToken ct = default)
    {

        var consumerConfig = LanvabexConfig.Production(
            consumerSlug: "markdly",
            consumerAppVersion: Constants.Version,
            libVersion: TaldaToLibVersion);

        // This store is shared with the manager and with the install-id seeding below.
        var storage = LanvabexStorageFactory.CreateDefault("markdly");
        var manager = await TaldaToManager.CreateAsync(consumerConfig, storage, cancellationToken: ct)
            .ConfigureAwait(false);

        manager.OfferSetup.Enabled = true;

        var observer = new TaldaToObserver(manager, storage);
        // The install id is settled before the restore, so the restore runs under the settled id.
        await observer.SettleInstallIdAsync(installId, ct).ConfigureAwait(false);

        // The launch restore settles before anything downstream reads it.
        observer.LaunchRestore = await observer.RestoreWithinAsync(restoreBudget, ct).ConfigureAwait(false);

        return observer;
    }

    /// <summary>
    /// The outcome of the launch restore, or null when it did not answer inside
    /// <see cref="CreateAsync"/>'s budget or failed. Null does not mean "no sign-in" — it means
    /// this launch could not tell yet.
    /// </summary>
    public TaldaTo.RestoreResult? LaunchRestore { get; private set; }

    /// <summary>
    /// Asks again under a new budget. Null means the attempt timed out or failed again; a
    /// non-null outcome replaces <see cref="LaunchRestore"/>.
    /// </summary>
    public async Task<TaldaTo.RestoreResult?> RetryRestoreAsync(
        TimeSpan budget,
        CancellationToken ct = default)
    {
        // A null result keeps the previous LaunchRestore, so a failed retry never erases an
        // earlier answer.
        var outcome = await RestoreWithinAsync(budget, ct).ConfigureAwait(false);
        if (outcome is not null) LaunchRestore = outcome;
        return outcome;
    }

    /// <summary>
    /// Settles the manager on the install id Markdly's AppSession travels under, and never writes
    /// over an id that is already stored.
    /// </summary>
    private async Task SettleInstallIdAsync(string legacyInstallId, CancellationToken ct)
    {
        if (_storage is null) return;

        try
        {
            if (!string.IsNullOrWhiteSpace(legacyInstallId))
            {
                var stored = await _storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
                // Only NotFound seeds the legacy id. Any other status, including an unreadable
                // store, leaves the stored value untouched.
                if (stored is null)
                {
                    await _storage.SetSecretAsync("install_id.v1", Encoding.UTF8.GetBytes(legacyInstallId), ct)
                        .ConfigureAwait(false);
                }
            }

            // This runs even when no legacy id was given, letting the manager create one if none
            // is stored.
            await _manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn(
                "auth",
                "TaldaToObserver: the install id could not be read; leaving it for the next launch.",
                ex);
        }
    }

    /// <summary>
    /// Runs a restore under a wall-clock budget. Null means it did not answer in time or failed,
    /// which leaves the outcome unknown rather than signed-out.
    /// </summary>
    private async Task<TaldaTo.RestoreResult?> RestoreWithinAsync(TimeSpan budget, CancellationToken ct)
    {
        // The linked source adds the budget on top of the caller's token, so the filters below can
        // tell a timeout from the caller's own cancel.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(budget);

        try
        {
            var outcome = await _manager.RestoreWithResultAsync(wait.Token).ConfigureAwait(false);

            MarkdlyDiagnosticLog.Info(
                "auth",
                $"TaldaToObserver: restore outcome = {outcome.Outcome}, " +
                $"access resolved = {outcome.AccessResolved}, " +
                $"storage unreadable = {outcome.StorageUnreadable}");

            return outcome;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The budget, not the caller. Say so: an unmarked return here would read as
            // "no session", which is the outcome the mandatory sign-in gate acts on.
            MarkdlyDiagnosticLog.Warn(
                "auth",
                $"TaldaToObserver: the restore did not answer within {budget.TotalSeconds:0}s; holding.");
            return null;
        }
        catch (OperationCanceledException)
        {
            throw; // app shutdown is the caller's to handle
        }
        catch (Exception ex)
        {
            // A thrown failure leaves the outcome genuinely unknown, which is a hold rather than a verdict.
            MarkdlyDiagnosticLog.Warn(
                "auth",
                "TaldaToObserver: the restore failed; holding.",
                ex);
            return null;
        }
    }

    /// <summary>
    /// Reads account-wide offering gates from the backend once per settled session.
    /// </summary>
    public async Task RefreshAccountEntitlementsAsync(CancellationToken ct = default)
    {
        // Only a signed-in session is queried. Any other state keeps the current list, which the
        // sign-out handler clears.
        if (_manager.CurrentState != TaldaToManager.State.SignedIn)
            return;

        try
        {
            var account = await _manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
            AccountEntitlements = account.ActiveEntitlements;
        }
        catch (Exception ex)
        {
            // Transport / non-2xx is best-effort. Keep the last-known account gates so a flaky network never
            // strips an entitlement already confirmed earlier in the session.
            MarkdlyDiagnosticLog.Warn(
                "checkout",
                "TaldaToObserver: account entitlement refresh failed (non-fatal); keeping last-known snapshot.",
                ex);
        }
    }

    /// <summary>Account gates other than Markdly Pro and the premium bundle.</summary>
    public IReadOnlyList<string> CrossAppEntitlements()
    {
        // The comparison ignores case, so "Markdly_Pro" is excluded too.
        return AccountEntitlements
            .Where(k =>
                !string.Equals(k, "markdly_pro", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(k, "lanvabex_premium", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public void ClearAccountEntitlements() => AccountEntitlements = Array.Empty<string>();

    private static void OnManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not TaldaToManager m) return;
        MarkdlyDiagnosticLog.Debug(
            "auth",
            $"TaldaToObserver: {e.PropertyName} -> " +
            $"State={m.CurrentState} Activation={m.ActivationState} " +
            $"Entitlements={m.Entitlements.Count}");
    }

    private void OnManagerStateChangedClearAccounts(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored; only a transition into SignedOut clears the gates.
        if (e.PropertyName != nameof(TaldaToManager.CurrentState))
            return;
        if (sender is TaldaToManager m && m.CurrentState == TaldaToManager.State.SignedOut)
            AccountEntitlements = Array.Empty<string>();
    }

    private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
    {
        // Not auto-upgrade. Policy is captured by the manager; we only log the advisory.
        MarkdlyDiagnosticLog.Info(
            "auth",
            $"TaldaToObserver: server signalled deprecation policy: " +
            $"MinVersion={policy.MinVersion} Sunset={policy.Sunset}");
    }

    public async ValueTask DisposeAsync()
    {
        _manager.PropertyChanged -= OnManagerPropertyChanged;
        _manager.PropertyChanged -= OnManagerStateChangedClearAccounts;
        _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
        // The handlers are removed before the manager is disposed, so disposal-time notifications
        // no longer reach this observer.
        await _manager.DisposeAsync().ConfigureAwait(false);
    }
}
