using System.Net.Http;
using System.Text;
using TaldaTo;
using TaldaTo.Diagnostics;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Wires the SDK error firehose into this process. It supplies the stored consent, the install
/// id that groups one install's reports, and the app's name and version on every event.
///
/// <see cref="ErrorFirehoseClient.InitializeSharedAsync"/> opens the consent record and the
/// queue. The HTTP client is lent in so the POST goes through the app's own client.
/// </summary>
public sealed class ErrorFirehoseService : IAsyncDisposable
{
    /// <summary>
    /// One client shared by every instance for the life of the process, rather than one per
    /// service.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly ILanvabexStorage storage;
    private bool initialized;

    public ErrorFirehoseService(ILanvabexStorage storage)
    {
        ArgumentNullException.ThrowIfNull(storage);
        this.storage = storage;
    }

    /// <summary>The install's standing answer, or null until <see cref="InitAsync"/> has succeeded.</summary>
    public ErrorTelemetryConsent? Consent => ErrorFirehoseClient.Shared?.Consent;

    /// <summary>
    /// Opens the consent record and the queue. Runs once; later calls return at once. A failure
    /// leaves the shared client unset rather than throwing.
    /// </summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        // The flag is set before any await, so a second call made while the first is still running
        // also returns at once.
        if (initialized) return;
        initialized = true;

        try
        {
            var secrets = storage;
            // The id is read or made first, since the shared client is opened with it.
            var installId = await GetInstallIdAsync(ct).ConfigureAwait(false);
            await ErrorFirehoseClient.InitializeSharedAsync(
                secrets, installId, "norlato", "linux", Constants.Version, GetOsVersion(), Http, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // A throw here means something the SDK could not contain broke. Fail closed
            // (Shared stays null), and the attempt stays marked as done.
        }
    }

    /// <summary>
    /// The install's stored id, or a fresh uuid4 hex when none can be read, so a report is
    /// never anonymous.
    /// </summary>
    private async Task<string> GetInstallIdAsync(CancellationToken ct)
    {
        try
        {
            var existing = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
            // An empty stored value counts as missing, and the id is made fresh.
            if (existing is { Length: > 0 })
                return Encoding.UTF8.GetString(existing);
        }
        catch
        {
            // Fall through to a fresh one.
        }

        // Format "N" gives 32 hex digits with no hyphens. This fresh id is not written back here,
        // so it only covers this run.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>The operating system and version running when an error is caught.</summary>
    private static string GetOsVersion()
    {
        try
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
        catch
        {
            // Falls back to a fixed platform name so the version field is never left empty.
            return "linux";
        }
    }

    /// <summary>
    /// Disposes the shared client when there is one; with none, nothing is left to release.
    /// </summary>
    public ValueTask DisposeAsync()
        => ErrorFirehoseClient.Shared?.DisposeAsync() ?? ValueTask.CompletedTask;
}
