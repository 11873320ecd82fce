using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SayCopyPaste.Services;

public sealed class TranscriptHistory
{
    private static TranscriptHistory? _instance;
    public static TranscriptHistory Instance => _instance ??= new();

    public ObservableCollection<Item> Items { get; } = new();
    public event Action? Changed;

    private static string FileUrl => Path.Combine(Constants.ConfigDir, "history.json");

    private readonly object _persistLock = new();
    private long _persistSeq;
    private long _writtenSeq;

    private TranscriptHistory() => Load();

    public bool IsSavingEnabled => SettingsService.Instance.Current.SaveDictationsEnabled;

    public void SetSavingEnabled(bool enabled)
    {
        SettingsService.Instance.Current.SaveDictationsEnabled = enabled;
        SettingsService.Instance.Save();
        Changed?.Invoke();
    }

    public IReadOnlyList<Item> VisibleItems() => Items.ToList();

    public Item? Add(string text, double durationSeconds, string? deviceLabel = null)
    {
        var cleaned = (text ?? "").Trim();
        if (string.IsNullOrEmpty(cleaned)) return null;
        // Nothing is kept, not even in memory, when saving is off. Callers get null both here and
        // for blank text.
        if (!IsSavingEnabled) return null;

        var next = new Item
        {
            Text = cleaned,
            DurationSeconds = durationSeconds,
            DeviceLabel = string.IsNullOrWhiteSpace(deviceLabel) ? DefaultDeviceLabel : deviceLabel,
            Platform = "linux",
        };
        // Index 0 keeps the newest-first order that MergeRemote also maintains.
        Items.Insert(0, next);
        Persist();
        Changed?.Invoke();
        return next;
    }

    /// Merge a row pulled from the synced library:
    ///   - a tombstoned remote (text missing/blank) removes the local row with
    ///     the same RemoteId;
    ///   - an existing RemoteId match updates only FAVOURITE in place;
    ///   - otherwise the dedup heuristic folds in a local row not yet synced
    ///     (same text within ±5 s and ±2 s duration);
    ///   - else insert sorted by CreatedAt desc so the newly pulled row lands
    ///     in chronological position.
    public void MergeRemote(Item remote)
    {
        // A row with no RemoteId cannot be matched or later pruned, so it is ignored.
        if (string.IsNullOrEmpty(remote.RemoteId)) return;

        if (string.IsNullOrWhiteSpace(remote.Text))
        {
            // The local row with the same RemoteId is removed.
            var removed = Items.FirstOrDefault(i => i.RemoteId == remote.RemoteId);
            if (removed is not null)
            {
                Items.Remove(removed);
                Persist();
                Changed?.Invoke();
            }
            return;
        }

        var existing = Items.FirstOrDefault(i => i.RemoteId == remote.RemoteId);
        if (existing is not null)
        {
            // Only Favorite comes from the remote. Text, timestamps and duration stay local.
            if (existing.Favorite != remote.Favorite)
            {
                existing.Favorite = remote.Favorite;
                Persist();
                Changed?.Invoke();
            }
            return;
        }

        // Dedup: a locally-recorded row that has no RemoteId yet may be the same
        // dictation the server already has. Folding it in here avoids inserting
        // a second copy of the same row.
        var candidate = Items.FirstOrDefault(i =>
            i.RemoteId is null &&
            i.Text == remote.Text &&
            Math.Abs((i.CreatedAt - remote.CreatedAt).TotalSeconds) <= 5 &&
            Math.Abs(i.DurationSeconds - remote.DurationSeconds) <= 2);
        if (candidate is not null)
        {
            candidate.RemoteId = remote.RemoteId;
            candidate.Favorite = remote.Favorite;
            // Local labels win. The remote fills only fields that are empty.
            if (string.IsNullOrEmpty(candidate.DeviceLabel)) candidate.DeviceLabel = remote.DeviceLabel;
            if (string.IsNullOrEmpty(candidate.Platform)) candidate.Platform = remote.Platform;
            Persist();
            Changed?.Invoke();
            return;
        }

        // Insert sorted by CreatedAt desc. Linear scan: the list is bounded by
        // the user's dictation history.
        var index = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            // The remote row goes before the first older row: with [10:05, 10:03, 10:01] and a
            // remote at 10:02, index is 2. With no older row, or an empty list, it ends at Count,
            // or 0 when empty. A tie goes after the existing rows.
            if (Items[i].CreatedAt < remote.CreatedAt) { index = i; break; }
            index = i + 1;
        }
        Items.Insert(index, remote);
        Persist();
        Changed?.Invoke();
    }

    public void AttachRemoteId(Guid localId, string remoteId)
    {
        var item = Items.FirstOrDefault(i => i.Id == localId);
        if (item is null) return;
        item.RemoteId = remoteId;
        Persist();
        Changed?.Invoke();
    }

    public void SetFavorite(Guid id, bool favorite)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item is null || item.Favorite == favorite) return;
        item.Favorite = favorite;
        Persist();
        Changed?.Invoke();
    }

    /// Drop local items that carry a RemoteId but are not in the just-fetched
    /// page. Used after a successful list fetch to reap rows the server no
    /// longer returns. Rows without a RemoteId are never touched, and only
    /// rows no older than the oldest returned timestamp are considered.
    public void PruneMissingRemoteIds(HashSet<string> presentRemoteIds, int returnedCount, DateTimeOffset? oldestReturned, int serverLimit)
    {
        // If we hit the server limit, "missing" is ambiguous; skip the prune
        // rather than delete recent rows the truncated response did not reach.
        if (returnedCount >= serverLimit && oldestReturned is not null) return;

        // Materialised first, because removing from Items while enumerating it would throw.
        var pruned = Items
            .Where(i => i.RemoteId is not null
                        && !presentRemoteIds.Contains(i.RemoteId)
                        && (oldestReturned is null || i.CreatedAt >= oldestReturned.Value))
            .ToList();
        foreach (var remove in pruned) Items.Remove(remove);
        if (pruned.Count > 0) { Persist(); Changed?.Invoke(); }
    }

    /// Rows recorded locally and not yet acked by the server, so a row
    /// recorded while offline still catches up the next time the app comes
    /// online. Skips rows that already have a RemoteId and blank rows.
    public IReadOnlyList<Item> UnsyncedItems(int limit)
        => Items
            .Where(i => string.IsNullOrEmpty(i.RemoteId) && !string.IsNullOrWhiteSpace(i.Text))
            .Take(limit)
            .ToList();

    public void Remove(Item item)
    {
        if (Items.Remove(item))
        {
            Persist();
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        Items.Clear();
        Persist();
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FileUrl)) return;
            var json = File.ReadAllText(FileUrl);
            var loaded = JsonSerializer.Deserialize<List<Item>>(json, Json);
            if (loaded is null) return;
            Items.Clear();
            var purged = false;
            foreach (var it in loaded)
            {
                // Blank rows are dropped, and the file is rewritten once without them.
                if (string.IsNullOrWhiteSpace(it.Text)) { purged = true; continue; }
                Items.Add(it);
            }
            if (purged) Persist();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "persist", "transcript_history_load_failed", ex);
            // Corrupt history file: keep the broken file aside for diagnostics rather
            // than overwriting it silently, and start fresh. Both steps are best-effort.
            try { File.Move(FileUrl, FileUrl + ".bak", overwrite: true); }
            catch (Exception bakEx)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "persist", "transcript_history_backup_failed", bakEx);
            }
        }
    }

    private void Persist()
    {
        // The list is copied on the calling thread because Items can change while the background
        // write runs.
        var snapshot = Items.ToList();
        var seq = Interlocked.Increment(ref _persistSeq);
        _ = Task.Run(() =>
        {
            lock (_persistLock)
            {
                if (seq < _writtenSeq) return;
                try
                {
                    EnsureConfigDir();
                    var json = JsonSerializer.Serialize(snapshot, Json);
                    File.WriteAllText(FileUrl, json);
                    _writtenSeq = seq;
                }
                catch (Exception ex)
                {
                    // Keep history best-effort and silent while making repeated write
                    // failures observable without transcript substance.
                    DiagnosticLogBuffer.Shared.Add("warn", "persist", "transcript_history_save_failed", ex);
                }
            }
        });
    }

    private static void EnsureConfigDir()
    {
        try { Directory.CreateDirectory(Constants.ConfigDir); }
        catch { /* best-effort directory prepare */ }
    }

    private static string ResolveDefaultDeviceLabel()
    {
        try
        {
            var name = Environment.MachineName;
            return string.IsNullOrWhiteSpace(name) ? "Linux" : name;
        }
        catch
        {
            return "Linux";
        }
    }

    /// <summary>
    /// Resolved once per process.
    /// </summary>
    public static readonly string DefaultDeviceLabel = ResolveDefaultDeviceLabel();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed class Item
    {
        /// <summary>
        /// Rows whose JSON has no Id get a new one on every load.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Text { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public double DurationSeconds { get; set; }
        public string? RemoteId { get; set; }
        public string? DeviceLabel { get; set; }
        public string? Platform { get; set; }
        public bool Favorite { get; set; }
    }
}
