/*
 * Each SDK storage call is forwarded with its key, value and cancellation token to the wrapped
 * secret store, with no caching or translation of its own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using SayCopyPaste.Platform;

namespace SayCopyPaste.Services;

/// <summary>
/// Adapts the host's Linux secret store into the SDK's per-key storage contract.
/// </summary>
internal sealed class SecretStoreStorage(ISecretStore store) : ILanvabexStorage, ILanvabexStoreIdentity
{
    /// <summary>
    /// A null store fails here, at construction, not on the first call.
    /// </summary>
    private readonly ISecretStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// Falls back to an empty identity when the wrapped store does not expose one.
    /// </summary>
    public string StoreIdentity => (_store as ILanvabexStoreIdentity)?.StoreIdentity ?? string.Empty;

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        => _store.SetAsync(key, value, ct);

    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        => _store.GetAsync(key, ct);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        => _store.DeleteAsync(key, ct);
}
