using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Stickily.Models;
using Stickily.Services.Api;
using Stickily.Utilities;
using TalviDex;

namespace Stickily.Services;

/// <summary>
/// Cloud sync of the Stickis: pushes notes edited on this device, then pulls the account's list
/// and merges it into the <see cref="StickiStore"/>. Runs only while signed in with cloud sync on;
/// one pass at a time, further requests during a pass run one more pass after it.
/// </summary>
public sealed class SyncService : IDisposable
{
    /// <summary>
    /// Each ScheduleSyncSoon restarts this countdown, so edits 1 s apart keep pushing the pass back
    /// until 2 s pass quietly.
    /// </summary>
    private static readonly TimeSpan SoonDelay = TimeSpan.FromSeconds(2);

    private readonly AppSettings _settings;
    private readonly DeviceService _device;
    private readonly LicenseService _license;
    /// <summary>
    /// Shared with Shares; disposing this service also disposes the client the share calls use.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _stickisUrl = Constants.SyncServerUrl + "/api/stickily/stickis";
    private readonly Timer _soon;
    /// <summary>
    /// One permit: at most one RunAsync pass touches the network at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 1 while a pass is owed, else 0; any number of requests during a pass collapse into one.
    /// </summary>
    private int _requested;
    private bool _disposed;

    public SyncService(AppSettings settings, DeviceService device, LicenseService license)
    {
        _settings = settings;
        _device = device;
        _license = license;
        // Created without a due time; it fires only once ScheduleSyncSoon arms it.
        _soon = new Timer(_ => RequestImmediateSync());
        Shares = new StickiShareClient(_http, () => _license.BearerToken);
        LastSyncedAt = settings.LastSyncDate;
    }

    public StickiStore? StickiStore { get; set; }

    public StickiShareClient Shares { get; }

    public bool IsSyncing { get; private set; }

    public DateTimeOffset? LastSyncedAt { get; private set; }

    public event Action? SyncStateChanged;

    /// <summary>Reads the setting; writing records an explicit choice and syncs at once when turned on.</summary>
    public bool Enabled
    {
        get => _settings.CloudSyncEnabled;
        set
        {
            _settings.CloudSyncEnabled = value;
            // AutoEnableAfterSignIn reads this flag, so any explicit choice, even off, stops it
            // from switching sync on.
            _settings.CloudSyncEnabledExplicitlySet = true;
            _settings.Save();
            SyncStateChanged?.Invoke();
            if (value) RequestImmediateSync();
        }
    }

    /// <summary>Turns sync on after sign-in unless the person chose a setting themselves.</summary>
    public void AutoEnableAfterSignIn()
    {
        // Already on also returns, with no extra sync request.
        if (_settings.CloudSyncEnabledExplicitlySet || _settings.CloudSyncEnabled) return;
        _settings.CloudSyncEnabled = true;
        _settings.Save();
        SyncStateChanged?.Invoke();
        RequestImmediateSync();
    }

    private bool CanSync => !_disposed && Enabled && _license.IsAuthenticated && StickiStore is not null
        && !string.IsNullOrEmpty(_license.BearerToken);

    /// <summary>Syncs a little later, so a burst of edits becomes one pass.</summary>
    public void ScheduleSyncSoon()
    {
        // An infinite period makes the timer fire once per arming.
        if (!_disposed) _soon.Change(SoonDelay, Timeout.InfiniteTimeSpan);
    }

    public void RequestImmediateSync()
    {
        if (!CanSync) return;
        // Set before starting the pass, so a pass already running sees it and loops once more.
        Interlocked.Exchange(ref _requested, 1);
        _ = Task.Run(() => RunAsync(pushFirst: true, CancellationToken.None));
    }

    /// <summary>Pulls the account's Stickis into the store (after pushing pending edits).</summary>
    public Task ListStickisAsync(CancellationToken ct = default)
    {
        if (!CanSync) return Task.CompletedTask;
        // Unlike RequestImmediateSync, the caller awaits the pass and can cancel it.
        Interlocked.Exchange(ref _requested, 1);
        return RunAsync(pushFirst: true, ct);
    }

    private async Task RunAsync(bool pushFirst, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a permit it did not
        // take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Taking the flag to 0 consumes every request made so far; sync being switched off or
            // signing out stops the loop between rounds.
            while (Interlocked.Exchange(ref _requested, 0) == 1 && CanSync)
            {
                // IsSyncing stays true across rounds and is cleared once, in the finally.
                SetSyncing(true);
                try
                {
                    if (pushFirst) await PushPendingAsync(ct).ConfigureAwait(false);
                    await PullAsync(ct).ConfigureAwait(false);
                    // Reached only when neither push nor pull threw.
                    LastSyncedAt = DateTimeOffset.UtcNow;
                    _settings.LastSyncDate = LastSyncedAt;
                    _settings.Save();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
                {
                    DiagnosticFailureLog.Sync("sticki_sync", 1, endpointPath: "/api/stickily/stickis");
                    DiagnosticLogBuffer.Shared.Add("warn", "sync", "Sticki sync failed.", ex);
                }
            }
        }
        finally
        {
            SetSyncing(false);
            _gate.Release();
        }
    }

    private async Task PushPendingAsync(CancellationToken ct)
    {
        List<(Sticki Note, StickiPayload Payload, string? File)> pending = new();
        // The store is read on the UI thread; the snapshot lets the network work below run off it.
        await UiDispatcher.InvokeAsync(() =>
        {
            foreach (var s in StickiStore!.PendingUpload())
            {
                // A local file is resolved only for an attachment not yet uploaded.
                var file = s.Attachment is { Uploaded: false } ? StickiStore.ResolveLocalAttachmentPath(s) : null;
                pending.Add((s, StickiPayload.From(s), file));
            }
        }).ConfigureAwait(false);

        // A failed status marks that note and goes on to the next; a thrown exception ends the
        // push and skips the pull.
        foreach (var (note, payload, file) in pending)
        {
            using var request = Authed(HttpMethod.Put, $"{_stickisUrl}/{Uri.EscapeDataString(payload.Id)}");
            request.Content = JsonContent.Create(new StickiUpsertRequest { DeviceId = _device.CurrentDeviceId, Sticki = payload });
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var ok = response.IsSuccessStatusCode;
            if (ok && file is not null)
            {
                // The attachment goes up only after the note itself was accepted; a failed upload
                // marks the whole note Failed.
                ok = await UploadAttachmentAsync(payload.Id, payload.AttachmentFilename!, file, ct).ConfigureAwait(false);
            }
            if (!ok)
            {
                // The status logged is the note upsert's, even when the attachment upload failed.
                DiagnosticFailureLog.Sync("sticki_push", 1, (int)response.StatusCode, "/api/stickily/stickis/{id}");
            }
            await UiDispatcher.InvokeAsync(() =>
            {
                if (ok && file is not null && note.Attachment is { } a) a.Uploaded = true;
                // Passes the UpdatedAt of the payload that was sent, not the note's current value.
                StickiStore!.MarkSyncState(payload.Id, ok ? SyncState.Synced : SyncState.Failed, payload.UpdatedAt);
            }).ConfigureAwait(false);
        }
    }

    private async Task<bool> UploadAttachmentAsync(string id, string filename, string path, CancellationToken ct)
    {
        // The stream stays open until the response arrives and is closed on return.
        await using var stream = File.OpenRead(path);
        using var request = Authed(HttpMethod.Put, $"{_stickisUrl}/{Uri.EscapeDataString(id)}/attachment");
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // FileNameStar writes the encoded filename* parameter, so non-ASCII names survive.
        request.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileNameStar = filename };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    private async Task PullAsync(CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Get, $"{_stickisUrl}?deviceId={Uri.EscapeDataString(_device.CurrentDeviceId)}");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            DiagnosticFailureLog.Sync("sticki_pull", 1, (int)response.StatusCode, "/api/stickily/stickis");
            // A failed status leaves the store untouched and does not throw.
            return;
        }
        var list = await response.Content.ReadFromJsonAsync<StickiListWireResponse>(ct).ConfigureAwait(false);
        // A missing body or list becomes an empty list, which still goes to ApplyRemote.
        var remote = (list?.Stickis ?? new List<StickiPayload>()).Select(p => p.ToSticki()).ToList();
        await UiDispatcher.InvokeAsync(() => StickiStore!.ApplyRemote(remote)).ConfigureAwait(false);
    }

    /// <summary>Removes a deleted Sticki from the service; an unknown one is already gone.</summary>
    public Task DeleteRemoteAsync(string id) => DeleteAsync($"/{Uri.EscapeDataString(id)}", "sticki_delete", "/api/stickily/stickis/{id}");

    /// <summary>Removes a Sticki's attachment from the service; an unknown one is already gone.</summary>
    public Task DeleteRemoteAttachmentAsync(string id) =>
        DeleteAsync($"/{Uri.EscapeDataString(id)}/attachment", "attachment_delete", "/api/stickily/stickis/{id}/attachment");

    private async Task DeleteAsync(string path, string stage, string endpoint)
    {
        // Needs only a signed-in token: a delete goes out even with sync off or no store set.
        if (!_license.IsAuthenticated || string.IsNullOrEmpty(_license.BearerToken)) return;
        try
        {
            using var request = Authed(HttpMethod.Delete, _stickisUrl + path);
            // No cancellation token; only the 30 s client timeout bounds it.
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            // 404 means the Sticki or attachment is already gone, so it is not logged.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                DiagnosticFailureLog.Sync(stage, 1, (int)response.StatusCode, endpoint);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            DiagnosticFailureLog.Sync(stage + "_network", 1, endpointPath: endpoint);
        }
    }

    /// <summary>
    /// Downloads a Sticki's attachment into the account's attachments folder and returns its
    /// path. Throws <see cref="InvalidOperationException"/> when signed out, and the HTTP or IO
    /// failure otherwise.
    /// </summary>
    public async Task<string> DownloadAttachmentAsync(Sticki sticki)
    {
        if (sticki.Attachment?.Filename is not { Length: > 0 } filename)
            throw new StickiStoreException(StickiStoreErrorKind.NotFound, "That Sticki has no attachment.");
        if (!_license.IsAuthenticated || string.IsNullOrEmpty(_license.BearerToken) || StickiStore is not { } store)
            throw new InvalidOperationException("Sign in to open attachments.");

        // GetFileName drops any directory part the stored filename carries before it joins the
        // path.
        var safeName = Path.GetFileName(filename);
        var target = AppPaths.ResolvePathUnderRoot(store.AttachmentsRoot, sticki.Id, safeName);
        using var request = Authed(HttpMethod.Get, $"{_stickisUrl}/{Uri.EscapeDataString(sticki.Id)}/attachment");
        // ResponseHeadersRead streams the body into the file instead of buffering it whole.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The file is closed before the store records it, so the record follows a complete write.
        await using (var file = File.Create(target))
        {
            await response.Content.CopyToAsync(file).ConfigureAwait(false);
        }
        // Records the path relative to the attachments root, not the absolute target.
        await UiDispatcher.InvokeAsync(() => store.RecordDownloadedAttachment(sticki.Id, Path.Join(sticki.Id, safeName))).ConfigureAwait(false);
        return target;
    }

    private HttpRequestMessage Authed(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // With no token the request goes unauthenticated; callers check sign-in first.
        if (_license.BearerToken is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private void SetSyncing(bool syncing)
    {
        // Fires SyncStateChanged only on an actual change.
        if (IsSyncing == syncing) return;
        IsSyncing = syncing;
        SyncStateChanged?.Invoke();
    }

    public void Dispose()
    {
        // Set first, so CanSync and ScheduleSyncSoon refuse new work from here on.
        _disposed = true;
        _soon.Dispose();
        _http.Dispose();
    }
}
