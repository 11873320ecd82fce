using System.Text;
using TaldaTo.Internal;

namespace TaldaTo;

/// <summary>The install's own id and first-open mark, kept in the app's secret store.</summary>
public static class LanvabexInstallMetrics
{
    internal const string InstallIdKey = "install_id.v1";
    internal const string FirstOpenKey = "first_open.v1";

    /// <summary>The stored install id, or a new one written for next time. A store that cannot be read gives a
    /// new id for this run without overwriting anything.</summary>
    public static Task<string> GetOrCreateInstallIdAsync(ILanvabexStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        return GetOrCreateInstallIdAsync(new StorageLane(storage, TaldaToManager.DefaultStorageTimeout), ct);
    }

    internal static async Task<string> GetOrCreateInstallIdAsync(StorageLane lane, CancellationToken ct)
    {
        var read = await lane.ReadSecretAsync(InstallIdKey, ct).ConfigureAwait(false);
        if (read is { Status: StorageReadStatus.Found, Value: { Length: > 0 } bytes })
            return Encoding.UTF8.GetString(bytes).Trim();
        var id = Guid.NewGuid().ToString("D");
        if (read.Status is StorageReadStatus.Found or StorageReadStatus.Missing)
            await lane.WriteSecretAsync(InstallIdKey, Encoding.UTF8.GetBytes(id), ct).ConfigureAwait(false);
        return id;
    }

    /// <summary>True exactly once per install: the first call that finds no mark and writes one.</summary>
    public static async Task<bool> TryMarkFirstOpenAsync(ILanvabexStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var lane = new StorageLane(storage, TaldaToManager.DefaultStorageTimeout);
        var read = await lane.ReadSecretAsync(FirstOpenKey, ct).ConfigureAwait(false);
        return read.Status == StorageReadStatus.Missing
            && await lane.WriteSecretAsync(FirstOpenKey, Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O")), ct)
                .ConfigureAwait(false);
    }
}
