using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Follows deletes made on the website back to this machine. The website sets <c>deleted_at</c>
/// instead of removing the row, and this reads those tombstones.
///
/// <b>It does not delete files from disk.</b> A found shot is moved to the Trash instead, so it
/// can be recovered. A file is acted on only when everything is exactly as this side left it:
/// inside the save folder, not a link, and with the size and time it recorded. Anything else is
/// left where it is.
/// </summary>
public sealed class CloudDeleteFollower
{
    /// <summary>
    /// This cap counts files, not rows. One row may map to several local files.
    /// </summary>
    public const int MaxFilesPerRun = 200;
    public const int PageSize = 500;
    public const int MaxPagesPerRun = 20;
    public const string Event = "cloud_delete_synced_local";

    private readonly Func<bool> _isOn;
    private readonly Func<int> _epoch;
    private readonly Func<string> _accountId;

    private readonly Func<string, long?> _getWatermark;
    private readonly Action<string, long, int> _setWatermark;
    private readonly Func<long, CancellationToken, Task<CloudLibraryService.DeletedPage?>> _fetch;
    private readonly Func<IEnumerable<string>, string, IReadOnlyList<SyncOutbox.MappedFile>> _mapped;
    private readonly Func<string> _saveFolder;
    private readonly Func<string, DiskFile> _stat;
    private readonly Func<string, bool> _trash;
    private readonly Action<string> _forget;
    private readonly Action<string> _forgetCloudId;
    private readonly Func<long> _nowMs;
    private readonly Action<int>? _moved;

    /// <summary>
    /// Changed only through Interlocked.Exchange.
    /// </summary>
    private int _running; // 0 = idle, 1 = a run is in flight (not reentrant)

    public CloudDeleteFollower(
        Func<bool> isOn,
        Func<int> epoch,
        Func<string> accountId,
        Func<string, long?> getWatermark,
        Action<string, long, int> setWatermark,
        Func<long, CancellationToken, Task<CloudLibraryService.DeletedPage?>> fetch,
        Func<IEnumerable<string>, string, IReadOnlyList<SyncOutbox.MappedFile>> mappedFiles,
        Func<string> saveFolder,
        Func<string, DiskFile> stat,
        Func<string, bool> trash,
        Action<string> forget,
        Action<string> forgetCloudId,
        Func<long> nowMs,
        Action<int>? moved = null) {
        _isOn = isOn;
        _epoch = epoch;
        _accountId = accountId;
        _getWatermark = getWatermark;
        _setWatermark = setWatermark;
        _fetch = fetch;
        _mapped = mappedFiles;
        _saveFolder = saveFolder;
        _stat = stat;
        _trash = trash;
        _forget = forget;
        _forgetCloudId = forgetCloudId;
        _nowMs = nowMs;
        _moved = moved;
    }

    public readonly record struct DiskFile(bool Exists, bool IsLink, long Size, long ModifiedMs);

    /// <summary>Reads a file as it is on disk: whether it exists, whether it is a link, its size and
    /// its last write time in whole milliseconds. Anything that cannot be read counts as missing.</summary>
    public static DiskFile StatOnDisk(string path) {
        try {
            var info = new FileInfo(path);
            if (!info.Exists) { return new DiskFile(false, false, 0, 0); }
            // The time is truncated to whole milliseconds so it can be compared exactly with the
            // recorded ModifiedMs.
            long ms = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            return new DiskFile(true, info.LinkTarget is not null, info.Length, ms);
        } catch {
            return new DiskFile(false, false, 0, 0);
        }
    }

    /// <summary>Fire-and-forget, for a call site that decided on a refresh. Bounded: a run that takes
    /// too long is cancelled, and the tombstones are simply read next time.</summary>
    public void RunSoon(string reason) {
        _ = Task.Run(async () => {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            try {
                var result = await RunAsync(cts.Token).ConfigureAwait(false);
                // Off and Busy are not logged, since they happen routinely.
                if (result.Outcome is Outcome.Started or Outcome.Failed or Outcome.Done) {
                    Log.Info($"Cloud delete follow ({reason}): {result.Outcome}, moved {result.Moved}, left {result.LeftAlone}", "sync");
                }
            } catch (Exception ex) {
                Log.Warn($"Cloud delete follow ({reason}) stopped: {ex.GetType().Name}", "sync");
            }
        });
    }

    public async Task<RunResult> RunAsync(CancellationToken ct = default) {
        if (!_isOn()) { return new RunResult(Outcome.Off); }
        var account = _accountId();
        if (string.IsNullOrEmpty(account)) { return new RunResult(Outcome.Off); }
        // A second run started while one is in flight returns Busy at once instead of waiting. The
        // flag is cleared in the finally block, so a failed or cancelled run never leaves it set.
        if (Interlocked.Exchange(ref _running, 1) == 1) { return new RunResult(Outcome.Busy); }

        // Still on, still the same account and the same epoch as when the run started.
        bool Carries(string forAccount, int forEpoch) =>
            _isOn() && _accountId() == forAccount && _epoch() == forEpoch;

        try {
            var epoch = _epoch();
            var watermark = _getWatermark(account);
            if (watermark is null) {
                // The first view of any account: set the watermark to now and act on nothing
                // older, so deletions from before this point are never followed.
                CloudLibraryService.DeletedPage? page;
                try { page = await _fetch(_nowMs(), ct).ConfigureAwait(false); } catch (Exception) { return new RunResult(Outcome.Failed); }
                if (page is null || ct.IsCancellationRequested || !Carries(account, epoch)) { return new RunResult(Outcome.Failed); }
                // The server's own clock, from the page, becomes the watermark. This avoids
                // depending on the local clock, which was only used to ask.
                _setWatermark(account, page.Now, epoch);
                return new RunResult(Outcome.Started);
            }
            var rows = new List<CloudLibraryService.DeletedRow>();
            long since = watermark.Value;
            for (int page0 = 0; page0 < MaxPagesPerRun; page0++) {
                CloudLibraryService.DeletedPage? page;
                try { page = await _fetch(since, ct).ConfigureAwait(false); } catch (Exception) { return new RunResult(Outcome.Failed); }
                if (page is null || ct.IsCancellationRequested) { return new RunResult(Outcome.Failed); }
                rows.AddRange(page.Rows);
                if (page.Rows.Count < PageSize) { break; }
                var lastAt = page.Rows[^1].DeletedAt;
                // If every row on a full page has the starting timestamp, fetching from that time
                // again would return the same page, so paging stops here.
                if (lastAt <= since) { break; } // whole page carried one timestamp — cannot advance
                since = lastAt;
            }
            // After paging has waited on the network, the switch, account or epoch may have
            // changed. In that case nothing is acted on and the watermark stays where it was.
            if (!Carries(account, epoch)) { return new RunResult(Outcome.Failed); }
            // Paging can return rows at exactly the watermark, and the pages can overlap at their
            // boundary times. Rows at or before the stored watermark are dropped, and the rest are
            // sorted so the mark only ever grows in time order.
            rows = rows.Where(r => r.DeletedAt > watermark.Value)
                       .OrderBy(r => r.DeletedAt)
                       .ToList();
            if (rows.Count == 0) { return new RunResult(Outcome.Done); }

            // Ids are trimmed and lower-cased here and in the lookup below, so a row matches its
            // files however the server writes the id.
            var ids = rows.Select(r => r.Id.Trim().ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            var byCloud = _mapped(ids, account)
                .GroupBy(f => f.CloudId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            string? folder = FolderPrefix(_saveFolder());

            int moved = 0, alone = 0, acted = 0;
            // Where the watermark may be left: the newest time of every row that was looked at.
            long mark = watermark.Value;
            foreach (var row in rows) {
                if (!byCloud.TryGetValue(row.Id.Trim().ToLowerInvariant(), out var files)) {
                    // A row with no local files still counts as looked at, so the watermark can
                    // move past it.
                    mark = Math.Max(mark, row.DeletedAt);
                    continue;
                }
                // Never act on half a row: if its files do not fit beside those already acted on in
                // this run, stop and leave the watermark just in front of it so the next run looks at
                // it again. A row larger than the cap is acted on whole when it comes first.
                if (acted > 0 && acted + files.Count > MaxFilesPerRun) {
                    // Leaving the watermark one millisecond before this row keeps it and every
                    // later row newer than the mark, so the next run fetches them again. Example:
                    // row at 5000 gives a mark of 4999. The Max stops the mark moving back past
                    // the stored watermark.
                    mark = Math.Max(watermark.Value, row.DeletedAt - 1);
                    break;
                }
                foreach (var file in files) {
                    acted++;
                    switch (Act(file, folder)) {
                        case Acted.Moved: moved++; break;
                        case Acted.LeftAlone: alone++; break;
                    }
                }
                mark = Math.Max(mark, row.DeletedAt);
            }

            // Advance the watermark so the same tombstones are not walked again next time.
            if (mark > watermark.Value && Carries(account, epoch)) {
                _setWatermark(account, mark, epoch);
            }
            // A failing callback must not turn a finished run into an exception after the
            // watermark is already written.
            if (moved > 0) { try { _moved?.Invoke(moved); } catch { } }
            return new RunResult(Outcome.Done, moved, alone);
        } finally {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private enum Acted { Moved, Gone, LeftAlone }

    private Acted Act(SyncOutbox.MappedFile file, string? folder) {
        string? resolved;
        var result = Decide(file, folder, out resolved);
        // A file that is left where it is loses the cloud id that let us find it; anything else
        // is forgotten entirely.
        if (result == Acted.LeftAlone) { _forgetCloudId(resolved ?? file.Path); } else { _forget(resolved!); }
        return result;
    }

    /// Decides what to do with a file and does it. <paramref name="resolved"/> is the full path, or
    /// null where the recorded path could not be resolved.
    private Acted Decide(SyncOutbox.MappedFile file, string? folder, out string? resolved) {
        resolved = null;
        string full;
        try { full = Path.GetFullPath(file.Path); } catch { return Acted.LeftAlone; }
        resolved = full;
        // The folder ends in a separator, so a sibling folder whose name only starts with the save
        // folder's name does not match. The comparison is ordinal and case-sensitive.
        if (folder is null || !full.StartsWith(folder, StringComparison.Ordinal)) { return Acted.LeftAlone; }
        return ActOn(full, file.Size, file.ModifiedMs);
    }

    private Acted ActOn(string full, long? recordedSize, long? recordedModifiedMs) {
        var disk = _stat(full);
        if (!disk.Exists) { return Acted.Gone; }
        // A link is not a file this app wrote.
        if (disk.IsLink) { return Acted.LeftAlone; }
        // Only a file found exactly as it was recorded: both the size and the time are needed.
        if (recordedSize is not { } size || recordedModifiedMs is not { } ms) { return Acted.LeftAlone; }
        // A file changed since it was recorded is no longer the one that was sent.
        if (disk.Size != size || disk.ModifiedMs != ms) { return Acted.LeftAlone; }
        // If it will not move to the Trash, the file stays where it is.
        if (!_trash(full)) { return Acted.LeftAlone; }
        return Acted.Moved;
    }

    /// <summary>The save folder as a full path ending in a separator, or null where there is none
    /// or it cannot be resolved.</summary>
    private static string? FolderPrefix(string folder) {
        if (string.IsNullOrWhiteSpace(folder)) { return null; }
        try {
            var full = Path.GetFullPath(folder);
            return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        } catch { return null; }
    }

    public enum Outcome {
        /// <summary>Following is switched off, or there is no account to read for.</summary>
        Off,
        /// <summary>Another run was already in flight.</summary>
        Busy,
        /// <summary>The watermark was just set to "now"; nothing in front of it was acted on.</summary>
        Started,
        /// <summary>Something could not be read; the watermark did not move.</summary>
        Failed,
        /// <summary>
        /// The rows were read and walked; the watermark moved only as far as rows were looked at.
        /// </summary>
        Done,
    }

    public readonly record struct RunResult(Outcome Outcome, int Moved = 0, int LeftAlone = 0);
}
