using TaldaTo;
using TaldaTo.Diagnostics;
using SayCopyPaste.Platform;

namespace SayCopyPaste.Services;

/// <summary>
/// Wires the process-wide error firehose through the SecretStore the account
/// manager uses, so the install ID is kept in the same encrypted store as the
/// account session.
/// </summary>
public sealed class ErrorFirehoseService : IAsyncDisposable
{
    /// <summary>
    /// Wrapped once here so the install ID is read from the same secret store the account session
    /// uses.
    /// </summary>
    private readonly ILanvabexStorage storage;
    /// <summary>
    /// One static client is shared by every instance and handed to the shared firehose; it is never
    /// disposed here.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();
    private bool initialized;

    public ErrorFirehoseService(SayCopyPaste.Platform.ISecretStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        storage = new SecretStoreStorage(store);
    }

    /// <summary>
    /// The shared firehose client's consent holder, or null before InitAsync has run.
    /// </summary>
    public ErrorTelemetryConsent? Consent => ErrorFirehoseClient.Shared?.Consent;

    /// <summary>
    /// Reads the install ID from storage (or mints a fresh one), then initializes
    /// the shared error firehose. Runs only once.
    /// </summary>
    public async Task InitAsync(System.Threading.CancellationToken ct = default)
    {
        // Not thread-safe: the flag is set before any await, so a second call returns at once even
        // while the first is still running or after it failed.
        if (initialized)
            return;
        initialized = true;
        try
        {
            var storageRef = storage;
            // Errors from the read are absorbed inside, so a broken store still yields a fresh ID
            // rather than no telemetry.
            var installId = await GetInstallIdAsync(ct).ConfigureAwait(false);
            await ErrorFirehoseClient.InitializeSharedAsync(
                storageRef, installId,
                "saycopypaste", "linux", Constants.Version, GetOsVersion(),
                Http, ct).ConfigureAwait(false);
        }
        catch
        {
            // Non-fatal.
        }
    }

    private async Task<string> GetInstallIdAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            // Only a non-empty value counts; an empty or missing entry mints a new ID.
            var existing = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
            if (existing is { Length: > 0 })
                return System.Text.Encoding.UTF8.GetString(existing);
        }
        catch
        {
            // Fall through to minting a fresh id.
        }
        // The minted ID is not written back here, so unless the firehose persists it, each launch
        // without a stored ID gets a different one.
        return Guid.NewGuid().ToString("N");
    }

    private static string GetOsVersion()
    {
        try
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
        catch
        {
            // Keeps the OS field non-empty when the runtime cannot describe the OS.
            return "linux";
        }
    }

    public ValueTask DisposeAsync()
        => ErrorFirehoseClient.Shared?.DisposeAsync() ?? ValueTask.CompletedTask;
}
