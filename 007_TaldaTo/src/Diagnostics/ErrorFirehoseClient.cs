using System.Net.Http.Json;
using TaldaTo.Internal;

namespace TaldaTo.Diagnostics;

/// <summary>
/// Sends this install's warnings and errors to the account service (POST /api/firehose), only while the person's
/// <see cref="Consent"/> says so. Observed events queue (at most <see cref="MaxQueued"/>) and leave in batches.
/// </summary>
public sealed class ErrorFirehoseClient : IAsyncDisposable
{
    internal const int MaxQueued = 100;

    /// <summary>
    /// Shared by every client that is not handed its own HttpClient. Any post that takes over 20
    /// seconds is cancelled and requeued.
    /// </summary>
    internal static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly Dictionary<string, string> source;
    private readonly List<Dictionary<string, object?>> queue = [];
    /// <summary>
    /// Allows one flush at a time, so two sends never take or requeue overlapping batches.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    /// <summary>
    /// Completed by the first queued event and never replaced, so WhenObservedAsync stays completed
    /// from then on. Continuations run asynchronously, off Observe's thread.
    /// </summary>
    private readonly TaskCompletionSource observed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ErrorFirehoseClient(ErrorTelemetryConsent consent, HttpClient http, Dictionary<string, string> source)
    {
        Consent = consent;
        this.http = http;
        this.source = source;
        endpoint = new Uri(LanvabexConfig.ServerBase(LanvabexConfig.ProductionHost), "/api/firehose");
    }

    /// <summary>The app's client, once <see cref="InitializeSharedAsync"/> has run.</summary>
    public static ErrorFirehoseClient? Shared { get; private set; }

    public ErrorTelemetryConsent Consent { get; }

    public static async Task InitializeSharedAsync(
        ILanvabexStorage storage,
        string installId,
        string appSlug,
        string platform,
        string appVersion,
        string osVersion,
        HttpClient? httpClient = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var consent = new ErrorTelemetryConsent(new StorageLane(storage, TaldaToManager.DefaultStorageTimeout));
        await consent.LoadAsync(ct).ConfigureAwait(false);
        Shared = new ErrorFirehoseClient(consent, httpClient ?? DefaultHttp, new()
        {
            ["install_id"] = installId,
            ["app"] = appSlug,
            ["platform"] = platform,
            ["app_version"] = appVersion,
            ["os_version"] = osVersion,
        });
    }

    /// <summary>Queues a warning or error (other severities are dropped) when reports are on, and starts a send.</summary>
    public void Observe(string severity, string category, string message, Exception? exception = null,
        IReadOnlyDictionary<string, string>? tags = null, bool handled = false, bool fatal = false, bool fromLog = true,
        string? fingerprint = null)
    {
        if (!Consent.Enabled || severity is not ("warn" or "error"))
            return;
        var item = new Dictionary<string, object?>(source.Select(p => new KeyValuePair<string, object?>(p.Key, p.Value)))
        {
            ["at"] = DateTimeOffset.UtcNow,
            ["severity"] = severity,
            ["category"] = category,
            ["message"] = message,
            ["exception_type"] = exception?.GetType().FullName,
            ["exception_message"] = exception?.Message,
            ["stack"] = exception?.StackTrace,
            ["tags"] = tags,
            ["handled"] = handled,
            ["fatal"] = fatal,
            ["from_log"] = fromLog,
            ["fingerprint"] = fingerprint,
        };
        TaskCompletionSource signal;
        lock (queue)
        {
            // When the queue is full, the oldest event is dropped to make room for the newest.
            if (queue.Count >= MaxQueued)
                queue.RemoveAt(0);
            queue.Add(item);
            signal = observed;
        }
        signal.TrySetResult();
        // The flush is not awaited. If one is already running, this one waits its turn and then
        // sends whatever remains.
        _ = FlushAsync(CancellationToken.None);
    }

    /// <summary>Completes once an event has been queued.</summary>
    internal Task WhenObservedAsync()
    {
        lock (queue) return observed.Task;
    }

    /// <summary>Sends what is queued; a batch that fails goes back to the front of the queue.</summary>
    internal async Task FlushAsync(CancellationToken ct)
    {
        await sending.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<Dictionary<string, object?>> batch;
            lock (queue)
            {
                batch = [.. queue];
                queue.Clear();
            }
            if (batch.Count == 0)
                return;
            try
            {
                using var response = await http.PostAsJsonAsync(endpoint, new { events = batch }, ct).ConfigureAwait(false);
                // A non-2xx status throws HttpRequestException, so a rejected batch is requeued
                // like an unreachable server.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                lock (queue)
                    queue.InsertRange(0, batch.Take(MaxQueued - Math.Min(queue.Count, MaxQueued)));
            }
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>Gives what is queued five seconds to leave.</summary>
    public async ValueTask DisposeAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await FlushAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        if (ReferenceEquals(Shared, this))
            Shared = null;
    }
}
