using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SayCopyPaste.Services;

/// <summary>
/// Keeps <see cref="TranscriptHistory"/> in step with the account's dictation library at
/// <see cref="Constants.Server.DictationsUrl"/>: GET lists ({"dictations":[...]}), POST stores one
/// (answers {"id"}), PATCH /{id} sets the favourite, DELETE /{id} removes. Nothing syncs while
/// saving is off or nobody is signed in.
/// </summary>
public sealed class DictationSyncService
{
    private static DictationSyncService? _instance;
    public static DictationSyncService Instance => _instance ??= new();

    /// <summary>The most rows one list call returns.</summary>
    public const int ServerLimit = 200;
    /// <summary>
    /// At most this many offline rows are uploaded per fetch; the rest are left for a later fetch.
    /// </summary>
    private const int BackfillBatch = 50;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults bind camelCase, case-insensitive property names, so "dictations" and
    /// "createdAt" map onto the records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lets only one fetch run at a time; uploads, PATCH and DELETE don't take it.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new(1, 1);
    private readonly TranscriptHistory _history = TranscriptHistory.Instance;

    public event Action? Changed;

    private sealed record Row(string? Id, string? Text, DateTimeOffset CreatedAt, double DurationSeconds,
        string? DeviceLabel, string? Platform, bool Favorite);
    private sealed record ListReply(List<Row>? Dictations);

    private DictationSyncService() { }

    /// <summary>Pulls the library into history, reaps rows the server dropped, then uploads rows recorded offline.</summary>
    public async Task FetchAllAsync(CancellationToken ct = default)
    {
        // With saving off or no session the fetch returns before any request, and Changed is not
        // raised.
        if (!_history.IsSavingEnabled) return;
        var token = await TokenAsync(ct).ConfigureAwait(false);
        if (token is null) return;
        await _fetchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var request = Request(HttpMethod.Get, $"?limit={ServerLimit}", token);
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // A failed list call throws out of the method: nothing is merged or pruned, settings
            // stay untouched and Changed is not raised.
            response.EnsureSuccessStatusCode();
            // A null body or a missing list counts as an empty library.
            var rows = (await response.Content.ReadFromJsonAsync<ListReply>(Json, ct).ConfigureAwait(false))?.Dictations ?? [];
            foreach (var row in rows.Where(r => !string.IsNullOrEmpty(r.Id)))
                _history.MergeRemote(new TranscriptHistory.Item
                {
                    RemoteId = row.Id, Text = row.Text ?? "", CreatedAt = row.CreatedAt, DurationSeconds = row.DurationSeconds,
                    DeviceLabel = row.DeviceLabel, Platform = row.Platform, Favorite = row.Favorite,
                });
            // Rows without an id never reach history and are left out of the id set, but they
            // still count in rows.Count and in the oldest CreatedAt passed with the limit.
            _history.PruneMissingRemoteIds(rows.Select(r => r.Id!).Where(id => id is not null).ToHashSet(), rows.Count,
                rows.Count > 0 ? rows.Min(r => r.CreatedAt) : null, ServerLimit);
            Analytics.Track(Analytics.Event.SyncFetchCompleted, new() { ["count"] = rows.Count });

            var uploaded = 0;
            // Uploads run one after another; a failed one is just left out of the count.
            foreach (var item in _history.UnsyncedItems(BackfillBatch))
                if (await UploadAsync(item, ct).ConfigureAwait(false)) uploaded++;
            var settings = SettingsService.Instance;
            // The backfill event goes out only on the first fetch that completes. The flag is set
            // even when some uploads failed.
            if (!settings.Current.DidBackfillSync)
                Analytics.Track(Analytics.Event.SyncBackfillCompleted, new() { ["count"] = uploaded });
            settings.Current.DidBackfillSync = true;
            settings.Current.LastSyncFetchAtIso = DateTimeOffset.UtcNow.ToString("o");
            settings.Save();
        }
        finally
        {
            _fetchGate.Release();
        }
        // Raised after the gate is released, so a handler can start another fetch without waiting
        // on this one.
        Changed?.Invoke();
    }

    /// <summary>Stores one local row in the library and records its remote id. False when it did not land.</summary>
    public async Task<bool> UploadAsync(TranscriptHistory.Item item, CancellationToken ct = default)
    {
        // A row that already has a remote id is never posted again.
        if (!_history.IsSavingEnabled || !string.IsNullOrEmpty(item.RemoteId)) return false;
        var token = await TokenAsync(ct).ConfigureAwait(false);
        if (token is null) return false;
        try
        {
            using var request = Request(HttpMethod.Post, "", token);
            // The id is left null; the server assigns it and answers with it.
            request.Content = Body(new Row(null, item.Text, item.CreatedAt, item.DurationSeconds,
                item.DeviceLabel, item.Platform, item.Favorite));
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var id = (await response.Content.ReadFromJsonAsync<Row>(Json, ct).ConfigureAwait(false))?.Id;
            // A success reply without an id leaves the row without a remote id.
            if (string.IsNullOrEmpty(id)) return false;
            _history.AttachRemoteId(item.Id, id);
            Analytics.Track(Analytics.Event.DictationSynced);
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "sync", "dictation_upload_failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Sends {"favorite":true} or {"favorite":false}.
    /// </summary>
    public Task<bool> SetFavoriteRemoteAsync(string remoteId, bool favorite, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Patch, remoteId, Body(new { favorite }), ct);

    public Task<bool> DeleteRemoteAsync(string remoteId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, remoteId, null, ct);

    /// <summary>
    /// Unlike uploads, these calls don't check IsSavingEnabled; they only need a session token.
    /// </summary>
    private async Task<bool> SendAsync(HttpMethod method, string remoteId, HttpContent? content, CancellationToken ct)
    {
        var token = await TokenAsync(ct).ConfigureAwait(false);
        if (token is null) return false;
        try
        {
            // Escaping keeps the id as one path segment, e.g. "a/b" becomes "/a%2Fb".
            using var request = Request(method, "/" + Uri.EscapeDataString(remoteId), token);
            request.Content = content;
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The event name carries the verb, e.g. dictation_patch_failed or
            // dictation_delete_failed.
            DiagnosticLogBuffer.Shared.Add("warn", "sync", $"dictation_{method.Method.ToLowerInvariant()}_failed", ex);
            return false;
        }
    }

    /// <summary>A JSON body with a Content-Length (no chunked upload).</summary>
    private static StringContent Body<T>(T value) => new(JsonSerializer.Serialize(value, Json), System.Text.Encoding.UTF8, "application/json");

    private static HttpRequestMessage Request(HttpMethod method, string suffix, string token)
    {
        // The suffix is appended as is: "?limit=200" for the list, nothing for a post, "/{id}" for
        // one row.
        var request = new HttpRequestMessage(method, Constants.Server.DictationsUrl + suffix);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>The session token, or null when signed out or the session can't be read.</summary>
    private static async Task<string?> TokenAsync(CancellationToken ct)
    {
        try
        {
            var token = await CentralAuthService.Instance.GetSessionTokenAsync(ct).ConfigureAwait(false);
            // A blank token is treated the same as being signed out.
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("info", "sync", "sync_skipped_no_session", ex);
            return null;
        }
    }
}
