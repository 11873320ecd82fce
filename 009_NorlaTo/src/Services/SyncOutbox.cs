using System.Text.Json;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// The queue of captures waiting to upload, and the record of what each local file became in
/// the cloud. Kept as one JSON file, written after every change. One background loop uploads
/// whatever is due for the signed-in account; failures back off (transient) or park (permanent,
/// storage full, auth) until a sweep or sign-in retries them.
/// </summary>
public sealed class SyncOutbox : IDisposable
{
    /// <summary>A local file that an upload mapped to a cloud id, with what the disk showed then.</summary>
    public sealed record MappedFile(string CloudId, string Path, long? Size, long? ModifiedMs, string AccountId);

    private sealed class Stored
    {
        public List<SyncOutboxRecord> Records { get; set; } = new();
        public List<MappedFile> Mappings { get; set; } = new();
    }

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _path;
    private readonly Func<string> _saveFolder;
    private readonly Action<string>? _onDiag;
    private readonly object _gate = new();
    private readonly Stored _data;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public SyncOutbox(string path, Func<string> saveFolder, Action<string>? onDiag = null)
    {
        _path = path;
        _saveFolder = saveFolder;
        _onDiag = onDiag;
        _data = Load(path);
        // An upload cut short by a quit is due again.
        foreach (var r in _data.Records.Where(r => r.State == SyncOutboxState.Uploading)) r.State = SyncOutboxState.Pending;
    }

    /// <summary>Raised after an upload lands: the capture id and the local path.</summary>
    public event Action<string, string>? Uploaded;

    /// <summary>Records not yet uploaded (pending, uploading or failed).</summary>
    public int ActiveCount
    {
        get { lock (_gate) return _data.Records.Count(r => r.State != SyncOutboxState.Done); }
    }

    /// <summary>Queues a saved capture for upload and wakes the loop.</summary>
    public void Enqueue(SyncOutboxRecord record)
    {
        lock (_gate)
        {
            _data.Records.RemoveAll(r => r.FilePath == record.FilePath && r.AccountId == record.AccountId);
            _data.Records.Add(record.Clone());
            Save();
        }
        Wake();
    }

    /// <summary>
    /// Starts the upload loop once. Each pass re-reads readiness and the account, so a sign-in,
    /// sign-out or licence change takes effect without rebuilding it.
    /// </summary>
    public void StartUploader(
        Func<SyncOutboxRecord, byte[], Task<(UploadOutcome Outcome, string? CloudId)>> upload,
        Func<bool> canUpload,
        Func<string?> accountId)
    {
        _loop ??= Task.Run(() => RunAsync(upload, canUpload, accountId, _cts.Token));
    }

    /// <summary>
    /// Looks through the save folder for images that neither wait in the queue nor map to the
    /// current account, queues them, and retries parked failures.
    /// </summary>
    public void RequestSweep(string trigger)
    {
        _onDiag?.Invoke($"outbox sweep ({trigger})");
        lock (_gate)
        {
            foreach (var r in _data.Records.Where(r => r.State == SyncOutboxState.Failed))
            {
                r.State = SyncOutboxState.Pending;
                r.NextAttemptAt = 0;
            }
            _data.Records.RemoveAll(r => r.State == SyncOutboxState.Done);
            Save();
        }
        _sweepPending = true;
        Wake();
    }

    private volatile bool _sweepPending;

    public string? CloudIdFor(string path, string? accountId)
    {
        if (string.IsNullOrEmpty(accountId)) return null;
        lock (_gate) return _data.Mappings.LastOrDefault(m => m.Path == path && m.AccountId == accountId)?.CloudId;
    }

    /// <summary>True while the file waits in the queue (any state but done).</summary>
    public bool IsQueued(string path)
    {
        lock (_gate) return _data.Records.Any(r => r.FilePath == path && r.State != SyncOutboxState.Done);
    }

    /// <summary>Wakes the upload loop now rather than at its next pass.</summary>
    public void Kick() => Wake();

    /// <summary>True when the file was uploaded for any account.</summary>
    public bool IsSynced(string path)
    {
        lock (_gate) return _data.Mappings.Any(m => m.Path == path);
    }

    /// <summary>The local files that the given cloud ids came from, for one account.</summary>
    public IReadOnlyList<MappedFile> MappedFilesFor(IEnumerable<string> cloudIds, string accountId)
    {
        var ids = new HashSet<string>(cloudIds, StringComparer.Ordinal);
        lock (_gate) return _data.Mappings.Where(m => m.AccountId == accountId && ids.Contains(m.CloudId)).ToList();
    }

    /// <summary>The file is gone (trashed, deleted): drop its mapping and anything queued for it.</summary>
    public void ForgetPath(string path)
    {
        lock (_gate)
        {
            var removed = _data.Mappings.RemoveAll(m => m.Path == path) + _data.Records.RemoveAll(r => r.FilePath == path);
            if (removed > 0) Save();
        }
    }

    /// <summary>The cloud copy is gone: drop the mapping, leaving the file alone.</summary>
    public void ForgetCloudId(string cloudId)
    {
        lock (_gate)
        {
            if (_data.Mappings.RemoveAll(m => m.CloudId == cloudId) > 0) Save();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        Wake();
        lock (_gate) Save();
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private async Task RunAsync(
        Func<SyncOutboxRecord, byte[], Task<(UploadOutcome Outcome, string? CloudId)>> upload,
        Func<bool> canUpload, Func<string?> accountId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (canUpload() && accountId() is { Length: > 0 } account)
                {
                    if (_sweepPending)
                    {
                        _sweepPending = false;
                        Sweep(account);
                    }
                    while (!ct.IsCancellationRequested && canUpload() && NextDue(account) is { } record)
                        await UploadOneAsync(record, upload).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _onDiag?.Invoke($"outbox pass failed: {ex.GetType().Name}");
            }
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private SyncOutboxRecord? NextDue(string account)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            var record = _data.Records
                .Where(r => r.State == SyncOutboxState.Pending && r.AccountId == account && r.NextAttemptAt <= now)
                .OrderBy(r => r.CapturedAt)
                .FirstOrDefault();
            if (record is not null) record.State = SyncOutboxState.Uploading;
            return record?.Clone();
        }
    }

    private async Task UploadOneAsync(SyncOutboxRecord record,
        Func<SyncOutboxRecord, byte[], Task<(UploadOutcome Outcome, string? CloudId)>> upload)
    {
        byte[] bytes;
        FileInfo info;
        try
        {
            info = new FileInfo(record.FilePath);
            bytes = await File.ReadAllBytesAsync(record.FilePath).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file went away before it could go up: nothing to upload any more.
            ForgetPath(record.FilePath);
            return;
        }

        var (outcome, cloudId) = await upload(record, bytes).ConfigureAwait(false);
        lock (_gate)
        {
            var stored = _data.Records.FirstOrDefault(r => r.CaptureId == record.CaptureId);
            if (stored is null) return;
            stored.Attempts++;
            if (outcome == UploadOutcome.Success && cloudId is not null)
            {
                stored.State = SyncOutboxState.Done;
                stored.FailureKind = SyncFailureKind.None;
                _data.Mappings.RemoveAll(m => m.Path == record.FilePath && m.AccountId == record.AccountId);
                _data.Mappings.Add(new MappedFile(cloudId, record.FilePath, info.Length,
                    new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(), record.AccountId));
            }
            else
            {
                (stored.State, stored.FailureKind) = outcome switch
                {
                    UploadOutcome.TransientFailure => (SyncOutboxState.Pending, SyncFailureKind.Transient),
                    UploadOutcome.AuthFailure => (SyncOutboxState.Failed, SyncFailureKind.Auth),
                    UploadOutcome.StorageFull => (SyncOutboxState.Failed, SyncFailureKind.StorageFull),
                    UploadOutcome.Skipped => (SyncOutboxState.Pending, SyncFailureKind.None),
                    _ => (SyncOutboxState.Failed, SyncFailureKind.Permanent),
                };
                // Transient failures back off: 30 s, 1, 2, 4 ... minutes, at most an hour.
                var delayMs = Math.Min(3_600_000L, 30_000L << Math.Min(stored.Attempts - 1, 7));
                stored.NextAttemptAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + delayMs;
                stored.LastError = outcome.ToString();
            }
            Save();
        }
        _onDiag?.Invoke($"outbox upload {record.CaptureId}: {outcome}");
        if (outcome == UploadOutcome.Success) Uploaded?.Invoke(record.CaptureId, record.FilePath);
    }

    private void Sweep(string account)
    {
        string folder;
        try { folder = _saveFolder(); } catch { return; }
        if (!Directory.Exists(folder)) return;
        var added = 0;
        lock (_gate)
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (!ImageExtensions.Contains(ext)) continue;
                if (_data.Mappings.Any(m => m.Path == file && m.AccountId == account)) continue;
                if (_data.Records.Any(r => r.FilePath == file && r.AccountId == account)) continue;
                var info = new FileInfo(file);
                _data.Records.Add(new SyncOutboxRecord
                {
                    CaptureId = Guid.NewGuid().ToString("N"),
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    Format = ext == ".png" ? "png" : "jpeg",
                    CaptureMode = "sweep",
                    CapturedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    AccountId = account,
                });
                added++;
            }
            if (added > 0) Save();
        }
        if (added > 0) _onDiag?.Invoke($"outbox sweep queued {added}");
    }

    private static Stored Load(string path)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json) ?? new Stored();
        }
        catch (Exception ex)
        {
            Log.Warn($"Sync outbox unreadable, starting empty: {ex.Message}", "sync");
        }
        return new Stored();
    }

    // Callers hold _gate.
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _onDiag?.Invoke($"outbox save failed: {ex.GetType().Name}");
        }
    }
}
