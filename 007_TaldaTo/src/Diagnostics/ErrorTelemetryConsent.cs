using System.Text.Json;
using TaldaTo.Internal;

namespace TaldaTo.Diagnostics;

/// <summary>
/// This install's choice about error reports, kept in the app's secret store. The first decision follows the region:
/// outside the EU reports start on (opt-out, with its note), inside it they start off (opt-in). Turning reports off
/// is asked for first and confirmed after. A record that cannot be read sends nothing until the person chooses again.
/// </summary>
public sealed class ErrorTelemetryConsent
{
    internal const string Key = "error_telemetry_consent.v1";

    private readonly StorageLane storage;
    private volatile bool enabled;

    internal ErrorTelemetryConsent(StorageLane storage) => this.storage = storage;

    /// <summary>What Observe goes by: the last choice read or written.</summary>
    internal bool Enabled => enabled;

    private sealed record Record(bool Enabled, bool Eu, DateTimeOffset DecidedAt);

    /// <summary>Reads the stored choice into <see cref="Enabled"/>.</summary>
    internal async Task LoadAsync(CancellationToken ct) => enabled = (await ReadAsync(ct).ConfigureAwait(false)).Record?.Enabled ?? false;

    public async Task<bool> IsEnabledAsync(CancellationToken ct = default)
        => enabled = (await ReadAsync(ct).ConfigureAwait(false)).Record?.Enabled ?? false;

    /// <summary>A choice is stored but cannot be read, or the store cannot be reached.</summary>
    public async Task<bool> IsUnreadableAsync(CancellationToken ct = default)
        => (await ReadAsync(ct).ConfigureAwait(false)).Unreadable;

    /// <summary>Makes the first decision from the region; a stored choice is left as it is.</summary>
    public async Task<ConsentToggleResult> ResolveRegionAsync(GeoResult geo, CancellationToken ct = default)
    {
        var (record, unreadable) = await ReadAsync(ct).ConfigureAwait(false);
        if (record is not null || unreadable)
            return ConsentToggleResult.Updated;
        await WriteAsync(!geo.Eu, geo.Eu, ct).ConfigureAwait(false);
        return geo.Eu ? ConsentToggleResult.NeedsEuOptInNote : ConsentToggleResult.NeedsOptOutNote;
    }

    public Task EnableAsync(CancellationToken ct = default) => WriteAsync(true, null, ct);

    /// <summary>Reports that are on need a confirmation to go off; reports already off stay off.</summary>
    public async Task<ConsentToggleResult> TryRequestOptOutAsync(CancellationToken ct = default)
        => await IsEnabledAsync(ct).ConfigureAwait(false) ? ConsentToggleResult.ConfirmationRequired : ConsentToggleResult.Updated;

    public Task ConfirmOptOutAsync(CancellationToken ct = default) => WriteAsync(false, null, ct);

    /// <summary>The person answered a pending opt-out with "keep on".</summary>
    public Task KeepEnabledAsync(CancellationToken ct = default) => WriteAsync(true, null, ct);

    private async Task<(Record? Record, bool Unreadable)> ReadAsync(CancellationToken ct)
    {
        var read = await storage.ReadSecretAsync(Key, ct).ConfigureAwait(false);
        if (read.Status == StorageReadStatus.Missing)
            return (null, false);
        if (read is not { Status: StorageReadStatus.Found, Value: { } bytes })
            return (null, true);
        try { return (JsonSerializer.Deserialize<Record>(bytes), false); }
        catch (JsonException) { return (null, true); }
    }

    private async Task WriteAsync(bool on, bool? eu, CancellationToken ct)
    {
        var region = eu ?? (await ReadAsync(ct).ConfigureAwait(false)).Record?.Eu ?? false;
        if (!await storage.WriteSecretAsync(Key, JsonSerializer.SerializeToUtf8Bytes(new Record(on, region, DateTimeOffset.UtcNow)), ct)
                .ConfigureAwait(false))
            throw new LanvabexStorageUnavailableException("The error-report choice could not be saved.");
        enabled = on;
    }
}
