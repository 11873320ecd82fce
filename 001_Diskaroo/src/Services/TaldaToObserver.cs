/*
 * Wraps a TaldaToManager built from the production configuration for "diskaroo" and subscribes
 * empty handlers to its property-change and deprecation events. CreateAsync builds the manager,
 * tries to restore a prior session and ignores restore failures. If building throws, it builds
 * once more without the cancellation token. DisposeAsync unsubscribes before disposing the
 * manager.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using AppConstants = Diskaroo.Constants;
using TaldaTo;

namespace Diskaroo.Services;

public sealed class TaldaToObserver : IAsyncDisposable
{
    public const string TaldaToLibVersion = "0.1.6";

    private readonly TaldaToManager _manager;

    private TaldaToObserver(TaldaToManager manager)
    {
        _manager = manager;
        _manager.PropertyChanged += OnManagerPropertyChanged;
        _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
    }

    public TaldaToManager Manager => _manager;

    public static async Task<TaldaToObserver> CreateAsync(CancellationToken ct = default)
    {
        var config = LanvabexConfig.Production(
            "diskaroo",
            AppConstants.Version,
            TaldaToLibVersion);

        try
        {
            var manager = await TaldaToManager.CreateAsync(config, null, null, ct).ConfigureAwait(false);
            // The observer subscribes before RestoreAsync, so events raised during restore reach
            // the handlers; a failed restore still returns the observer.
            var observer = new TaldaToObserver(manager);
            try
            {
                await manager.RestoreAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            return observer;
        }
        catch (Exception)
        {
            // This call sits outside any try, so a second failure reaches the caller.
            var manager = await TaldaToManager.CreateAsync(config);
            return new TaldaToObserver(manager);
        }
    }

    private static void OnManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
    {
    }

    public async ValueTask DisposeAsync()
    {
        _manager.PropertyChanged -= OnManagerPropertyChanged;
        _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
        await _manager.DisposeAsync().ConfigureAwait(false);
    }
}
