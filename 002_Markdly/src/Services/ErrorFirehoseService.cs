using System.Net.Http;
using System.Text;
using TaldaTo;
using TaldaTo.Diagnostics;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Wires the account library's error firehose into this process: the stored consent, the install
/// id that groups one install's reports, and the app's name and version on every event. A failure
/// leaves the shared client unset rather than throwing.
/// </summary>
public sealed class ErrorFirehoseService
{
    private static readonly HttpClient Http = new();

    private readonly ILanvabexStorage _storage;
    private bool _initialized;

    public ErrorFirehoseService(ILanvabexStorage storage) => _storage = storage;

    public async Task InitAsync(CancellationToken ct = default)
    {
        // Set before any await, so a second call made during the first returns at once.
        if (_initialized) return;
        _initialized = true;
        try
        {
            var stored = await _storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
            // A missing id gets a fresh one for this run, so a report is never anonymous.
            var installId = stored is { Length: > 0 } ? Encoding.UTF8.GetString(stored) : Guid.NewGuid().ToString("N");
            await ErrorFirehoseClient.InitializeSharedAsync(
                _storage, installId, Constants.AppSlug, "linux", Constants.Version,
                System.Runtime.InteropServices.RuntimeInformation.OSDescription, Http, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("firehose", "Error reporting could not start.", ex);
        }
    }
}
