using System.Net.Http;
using System.Threading.Tasks;
using Lanvabex.RevenueCat;

namespace NorlaTo.Services;

/// <summary>
/// Thin wrap around <see cref="RevenueCatClient"/> that tracks the RevenueCat customer info
/// as the cached mirror of the user's Pro entitlement.
///
/// The provider owns the client lifecycle. Subscribers that absorb the cached state must
/// re-read <see cref="HasCachedActivePro"/> after every <see cref="CustomerInfoUpdated"/> fire.
/// </summary>
public sealed class RevenueCatEntitlementMirrorProvider : IEntitlementMirrorProvider, System.IDisposable
{
    readonly RevenueCatClient _client;
    bool _disposed;

    /// <summary>
    /// <paramref name="publicKey"/> is the RevenueCat public SDK key. <paramref name="appSlug"/>
    /// identifies this app to the client.
    /// </summary>
    public RevenueCatEntitlementMirrorProvider(string publicKey, string appSlug)
    {
        _client = new RevenueCatClient(publicKey, appSlug, null);
        _client.CustomerInfoUpdated += OnCustomerInfoUpdated;
    }

    public event System.Action? CustomerInfoUpdated;

    public string? CurrentAppUserId => _client.CurrentAppUserId;

    /// <summary>
    /// Current RevenueCat-side active state. Returns false when no customer info has been
    /// fetched yet.
    /// </summary>
    public bool HasCachedActivePro
    {
        get
        {
            var info = _client.LastCustomerInfo;
            // Stays false until the client holds customer info, so the entitlement check only ever
            // sees a non-null value.
            return info is not null && _client.HasActiveProEntitlement(info);
        }
    }

    public Task LogInAsync(string taldaToId)
        => _client.LogInAsync(taldaToId);

    public Task LogOutAsync()
        => _client.LogOutAsync();

    public void Dispose()
    {
        if (_disposed)
            return;
        // Detach the handler before disposing the client; the _disposed flag makes any later
        // Dispose call return early.
        _client.CustomerInfoUpdated -= OnCustomerInfoUpdated;
        _client.Dispose();
        _disposed = true;
    }

    private void OnCustomerInfoUpdated(object? sender, CustomerInfo info)
        => CustomerInfoUpdated?.Invoke();
}
