using System.Text;
using TaldaTo;

namespace Stickily.Services;

/// <summary>
/// Watches the licence service's account manager: carries the device id forward as the install id,
/// restores any saved session, and logs the service's deprecation notice until it is disposed. The
/// App hooks the manager's account and entitlement changes itself.
/// </summary>
public sealed class TaldaToObserver : IAsyncDisposable
{
    private const string InstallIdKey = "install_id.v1";

    private readonly TaldaToManager _manager;

    private TaldaToObserver(TaldaToManager manager)
    {
        _manager = manager;
        _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
    }

    public TaldaToManager Manager => _manager;

    /// <summary>
    /// An existing install has its first open marked before the install metrics could count it as
    /// a new one. A failed restore still returns a working, signed-out observer.
    /// </summary>
    public static async Task<TaldaToObserver> CreateAsync(LicenseService licenseService, string deviceId, bool isExistingInstall, CancellationToken ct = default)
    {
        var storage = licenseService.SecretStore;
        var manager = licenseService.Manager;
        if (!string.IsNullOrEmpty(deviceId) && await storage.GetSecretAsync(InstallIdKey).ConfigureAwait(false) is not { Length: > 0 })
            await storage.SetSecretAsync(InstallIdKey, Encoding.UTF8.GetBytes(deviceId)).ConfigureAwait(false);
        manager.InstallId = await LanvabexInstallMetrics.GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);
        if (isExistingInstall)
            await LanvabexInstallMetrics.TryMarkFirstOpenAsync(storage, ct).ConfigureAwait(false);

        var observer = new TaldaToObserver(manager);
        try
        {
            await manager.RestoreAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StickilyLog.Warn("auth", "Session restore failed; starting signed out.", ex);
        }
        return observer;
    }

    private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
    {
        StickilyLog.Warn("auth", $"The account service asks for TaldaTo {policy.MinVersion} or newer.");
    }

    /// <summary>The handler is removed before the manager is disposed, so no event reaches it during teardown.</summary>
    public async ValueTask DisposeAsync()
    {
        _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
        await _manager.DisposeAsync().ConfigureAwait(false);
    }
}
