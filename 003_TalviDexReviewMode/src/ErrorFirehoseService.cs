using System.Net.Http;
using TaldaTo;
using TaldaTo.Diagnostics;

namespace TalviDex.Diagnostics;

/// <summary>
/// Owns the shared <see cref="ErrorFirehoseClient"/> exception reporter for this app.
/// </summary>
public sealed class ErrorFirehoseService : IAsyncDisposable
{
    private static readonly HttpClient Http = new HttpClient();

    private readonly ILanvabexStorage storage;
    private readonly string appSlug;
    private readonly string appVersion;
    private bool initialized;

    public ErrorFirehoseService(ILanvabexStorage storage, string appSlug, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(storage);
        this.storage = storage;
        this.appSlug = appSlug;
        this.appVersion = appVersion;
    }

    /// <summary>
    /// The per-install consent object, or <see langword="null"/> while the shared client is not initialized.
    /// </summary>
    public ErrorTelemetryConsent? Consent => ErrorFirehoseClient.Shared?.Consent;

    /// <summary>
    /// Initializes the shared exception client once.
    /// </summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        // Not thread-safe: the flag is unsynchronized, so only one caller should run init at a
        // time.
        if (initialized)
        {
            return;
        }
        // Set before awaiting so concurrent callers return at the guard.
        initialized = true;
        try
        {
            var sharedStorage = storage;
            // A null id is never returned here; a read failure or empty secret yields a fresh one.
            var installId = await GetInstallIdAsync(ct).ConfigureAwait(false);
            await ErrorFirehoseClient.InitializeSharedAsync(
                sharedStorage,
                installId,
                appSlug,
                "linux",
                appVersion,
                GetOsVersion(),
                Http,
                ct).ConfigureAwait(false);
        }
        catch
        {
            // Swallow all init errors — never break the app.
        }
    }

    /// <summary>
    /// Reads the stored install id; any failure or empty value produces a new 32-hex-digit id.
    /// </summary>
    private async Task<string?> GetInstallIdAsync(CancellationToken ct)
    {
        try
        {
            var existing = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
            if (existing is not null && existing.Length > 0)
            {
                return System.Text.Encoding.UTF8.GetString(existing);
            }
        }
        catch
        {
            // Fall through to new id.
        }
        // The new id is not written back here, so it stays stable only if the library stores it.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Falls back to "linux" if the runtime cannot describe the OS.
    /// </summary>
    private static string GetOsVersion()
    {
        try
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
        catch
        {
            return "linux";
        }
    }

    /// <summary>
    /// Disposes the process-wide shared client, not just this instance.
    /// </summary>
    public ValueTask DisposeAsync()
        => ErrorFirehoseClient.Shared?.DisposeAsync() ?? ValueTask.CompletedTask;
}
