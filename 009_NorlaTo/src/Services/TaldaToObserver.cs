/*
 * Wraps one account manager for this app: CreateAsync builds it from the production configuration,
 * subscribes the observer to its change and deprecation events, and tries to restore a persisted
 * session before returning. The account entitlement snapshot is filled only by
 * RefreshAccountEntitlementsAsync. When the manager's state changes to SignedOut, that snapshot
 * and the app list are emptied. Callers must dispose the observer, which detaches its handlers and
 * then disposes the manager.
 */
using System.ComponentModel;
using TaldaTo;

namespace NorlaTo.Services;

/// <summary>
/// Observes identity and account entitlements for the shared account.
/// </summary>
public sealed class TaldaToObserver : IAsyncDisposable
{
    /// <summary>
    /// Owned by this observer and disposed together with it in DisposeAsync.
    /// </summary>
    private readonly TaldaToManager _manager;

    /// <summary>NorlaTo app-scoped entitlement lookup key (pro tier).</summary>
    public const string ProLookupKey = "norlato_pro";

    /// <summary>Cross-app bundle lookup key.</summary>
    public const string BundleLookupKey = "lanvabex_premium";

    /// <summary>Account library version passed to the account configuration.</summary>
    public const string TaldaToLibVersion = "0.1.6";

    /// <summary>
    /// Private, so instances come from CreateAsync; each of the three subscriptions made here is
    /// removed again in DisposeAsync.
    /// </summary>
    private TaldaToObserver(TaldaToManager manager)
    {
        _manager = manager;
        _manager.PropertyChanged += OnManagerPropertyChanged;
        _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
        _manager.PropertyChanged += OnManagerStateChangedForCacheClear;
    }

    public TaldaToManager Manager => _manager;

    public IReadOnlyList<string> AppEntitlements { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> AccountEntitlements { get; private set; } = Array.Empty<string>();

    public static async Task<TaldaToObserver> CreateAsync(CancellationToken ct = default)
    {
        var config = LanvabexConfig.Production(
            "norlato",
            Utilities.Constants.Version,
            TaldaToLibVersion);

        try
        {
            // The caller's token reaches both manager creation and the restore below.
            var manager = await TaldaToManager.CreateAsync(config, null, null, ct).ConfigureAwait(false);
            var observer = new TaldaToObserver(manager);
            try
            {
                await manager.RestoreAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Keep the observer usable even when a persisted token is stale.
            }

            return observer;
        }
        catch (Exception)
        {
            // Runs if creating the manager or the observer fails: it makes a second attempt with
            // only the config and without the token, and an exception from it reaches the caller.
            return new TaldaToObserver(await TaldaToManager.CreateAsync(config));
        }
    }

    private static void OnManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    private void OnManagerStateChangedForCacheClear(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not TaldaToManager m)
        {
            return;
        }

        // Only CurrentState changes matter here; other property notifications leave both lists as
        // they are.
        if (e.PropertyName != nameof(TaldaToManager.CurrentState))
        {
            return;
        }

        // Only SignedOut clears; any other state keeps the current lists until a refresh replaces
        // them.
        if (m.CurrentState == TaldaToManager.State.SignedOut)
        {
            AppEntitlements = Array.Empty<string>();
            AccountEntitlements = Array.Empty<string>();
        }
    }

    public async Task RefreshAccountEntitlementsAsync(CancellationToken ct = default)
    {
        try
        {
            var ents = await _manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
            // The whole snapshot is replaced with the active list, not merged with the previous
            // one.
            AccountEntitlements = ents.ActiveEntitlements;
        }
        catch (Exception)
        {
            // Keep previous snapshot on transient HTTP failure.
        }
    }

    /// <summary>Entitlements on the shared account other than this app's pro and bundle keys.</summary>
    public IReadOnlyList<string> CrossAppEntitlements() =>
        AccountEntitlements
            .Where(k =>
                !string.Equals(k, ProLookupKey, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(k, BundleLookupKey, StringComparison.OrdinalIgnoreCase))
            .ToList();

    private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
    {
    }

    public async ValueTask DisposeAsync()
    {
        _manager.PropertyChanged -= OnManagerPropertyChanged;
        _manager.PropertyChanged -= OnManagerStateChangedForCacheClear;
        _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
        // The handlers come off before disposal, so events raised while the manager shuts down
        // reach none of them.
        await _manager.DisposeAsync().ConfigureAwait(false);
    }
}
