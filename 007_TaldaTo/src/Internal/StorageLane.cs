using System.Collections.Concurrent;

namespace TaldaTo.Internal;

/// <summary>One read of a stored secret. <see cref="Unreadable"/> marks a store that answered with an error
/// rather than timing out.</summary>
internal readonly record struct StorageReadResult(StorageReadStatus Status, byte[]? Value = null, bool Unreadable = false);

/// <summary>
/// The app's <see cref="ILanvabexStorage"/> under a time limit, or an in-memory store when the app gave none.
/// Reads never throw: a slow store is Unavailable, a failing one Unavailable and Unreadable.
/// </summary>
internal sealed class StorageLane
{
    private readonly ILanvabexStorage? store;
    private readonly ConcurrentDictionary<string, byte[]> memory = new(StringComparer.Ordinal);
    private readonly TimeSpan timeout;

    internal StorageLane(ILanvabexStorage? store, TimeSpan timeout)
    {
        this.store = store;
        this.timeout = timeout;
    }

    /// <summary>Whether values outlive the process.</summary>
    internal bool Persistent => store is not null;

    internal async Task<StorageReadResult> ReadSecretAsync(string key, CancellationToken ct)
    {
        if (store is null)
            return memory.TryGetValue(key, out var held)
                ? new(StorageReadStatus.Found, held)
                : new(StorageReadStatus.Missing);
        try
        {
            var value = await store.GetSecretAsync(key, ct).WaitAsync(timeout, ct).ConfigureAwait(false);
            return value is null ? new(StorageReadStatus.Missing) : new(StorageReadStatus.Found, value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is TimeoutException or LanvabexStorageUnavailableException)
        {
            return new(StorageReadStatus.Unavailable);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new(StorageReadStatus.Unavailable, null, true);
        }
    }

    /// <summary>Writes a value; false when the store failed or timed out.</summary>
    internal async Task<bool> WriteSecretAsync(string key, byte[] value, CancellationToken ct)
    {
        if (store is null)
        {
            memory[key] = value;
            return true;
        }
        try
        {
            await store.SetSecretAsync(key, value, ct).WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException && (e is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    /// <summary>Removes a value; false when the store failed or timed out.</summary>
    internal async Task<bool> RemoveSecretAsync(string key, CancellationToken ct)
    {
        if (store is null)
        {
            memory.TryRemove(key, out _);
            return true;
        }
        try
        {
            await store.RemoveSecretAsync(key, ct).WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException && (e is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            return false;
        }
    }
}
