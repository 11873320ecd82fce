using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// One entry of the cloud library index: which version of which cloud document
/// is in a given local file.
///
/// Equality is value equality, so a freshly loaded entry with the same values
/// compares equal to the one already held.
/// </summary>
public sealed record CloudIndexEntry
{
    /// <summary>Cloud document id.</summary>
    [JsonPropertyName("docId")]
    public string DocId { get; init; } = "";

    /// <summary>Cloud document version this file mirrors.</summary>
    [JsonPropertyName("version")]
    public int Version { get; init; }

    /// <summary>SHA-256 of the on-disk file bytes as of the last sync.</summary>
    [JsonPropertyName("contentSha256")]
    public string ContentSha256 { get; init; } = "";

    /// <summary>When this mirror was last confirmed in sync (UTC).</summary>
    [JsonPropertyName("syncedAt")]
    public DateTime SyncedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Pure key moves used when a known document is saved under a new name.
/// Keys compare case-insensitively by default, so a case-only rename is
/// recognized as no rename.
/// </summary>
public static class CloudIndexKeys
{
    /// <summary>
    /// Basic rekey. No-op for null/empty/equal keys, a missing source, or a
    /// target key that is already taken.
    /// </summary>
    public static bool Rekey<TEntry>(
        IDictionary<string, TEntry> entries, string oldKey, string newKey,
        IEqualityComparer<string>? comparer = null)
    {
        if (entries is null) return false;
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey)) return false;
        var comp = comparer ?? StringComparer.OrdinalIgnoreCase;
        // Without this check, a case-only rename would remove the entry and re-add the same
        // logical key.
        if (comp.Equals(oldKey, newKey)) return false;
        if (!entries.TryGetValue(oldKey, out var own)) return false;
        // Checked only after the source is found, so a missing source and a taken target both
        // return false without touching the map.
        if (entries.ContainsKey(newKey)) return false; // never overwrite a local connection
        entries.Remove(oldKey);
        entries[newKey] = own;
        return true;
    }

    /// <summary>
    /// Rekey for "saved as": moves the old entry to the new key, then removes
    /// the old key explicitly. Finally the new key is pointed at
    /// <paramref name="ownEntry"/>, or removed when <paramref name="ownEntry"/>
    /// is null. Returns whether anything changed.
    /// </summary>
    public static bool RekeyRenamed<TEntry>(
        IDictionary<string, TEntry> entries, string oldKey, string newKey,
        TEntry? ownEntry, IEqualityComparer<string>? comparer = null) where TEntry : class
    {
        if (entries is null) return false;
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey)) return false;
        var comp = comparer ?? StringComparer.OrdinalIgnoreCase;
        bool changed = Rekey(entries, oldKey, newKey, comp);
        // This runs even when the rekey above refused because the new key was already taken, so
        // the old key is always dropped on a real rename. The comparer check keeps a case-only
        // rename from deleting the only entry.
        if (!comp.Equals(oldKey, newKey) && entries.Remove(oldKey)) changed = true;
        if (ownEntry is not null)
        {
            // Record value equality means an identical entry, such as one just moved by the rekey,
            // counts as no change and does not trigger a save.
            if (!entries.TryGetValue(newKey, out var existing)
                || !EqualityComparer<TEntry>.Default.Equals(existing, ownEntry))
            {
                // Unlike Rekey, this replaces whatever the new key held when ownEntry differs.
                entries[newKey] = ownEntry;
                changed = true;
            }
        }
        else if (entries.Remove(newKey)) changed = true;
        return changed;
    }
}

/// <summary>
/// Per-user map from a local file path to the cloud document it currently
/// mirrors. Kept as one JSON file of local state, loaded lazily.
/// </summary>
public sealed class CloudLibraryIndex
{
    /// <summary>The process-wide index.</summary>
    public static CloudLibraryIndex Shared { get; } = new(AppPaths.CloudIndexFile);

    /// <summary>
    /// Guards the lazy load and every read and write of _entries and the file.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _path;
    private bool _loaded;

    // Canonicalized absolute path -> entry. Windows paths are case-insensitive.
    private Dictionary<string, CloudIndexEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    internal CloudLibraryIndex(string path) => _path = path;

    /// <summary>Entry for <paramref name="localPath"/>, or null if unknown.</summary>
    public CloudIndexEntry? TryGet(string localPath)
    {
        var key = Normalize(localPath);
        if (key is null) return null;
        lock (_lock)
        {
            EnsureLoaded();
            return _entries.TryGetValue(key, out var e) ? e : null;
        }
    }

    /// <summary>Records (or replaces) the mirror for a local file.</summary>
    public void Set(string localPath, CloudIndexEntry entry)
    {
        var key = Normalize(localPath);
        // Entries with a blank DocId are never stored, so every stored entry names a document.
        if (key is null || string.IsNullOrWhiteSpace(entry.DocId)) return;
        lock (_lock)
        {
            EnsureLoaded();
            _entries[key] = entry;
            Persist();
        }
    }

    /// <inheritdoc cref="CloudIndexKeys.RekeyRenamed{TEntry}"/>
    public bool RekeyRenamed(string oldLocalPath, string newLocalPath, CloudIndexEntry? ownEntry)
    {
        var oldKey = Normalize(oldLocalPath);
        var newKey = Normalize(newLocalPath);
        if (oldKey is null || newKey is null) return false;
        lock (_lock)
        {
            EnsureLoaded();
            if (!CloudIndexKeys.RekeyRenamed(_entries, oldKey, newKey, ownEntry, StringComparer.OrdinalIgnoreCase))
                return false;
            Persist();
            return true;
        }
    }

    /// <summary>Forgets the mirror for a local file.</summary>
    /// <summary>A renamed file keeps its cloud connection (see <see cref="CloudIndexKeys.Rekey"/>).</summary>
    public bool Rekey(string? oldLocalPath, string? newLocalPath)
    {
        var oldKey = Normalize(oldLocalPath);
        var newKey = Normalize(newLocalPath);
        if (oldKey is null || newKey is null) return false;
        lock (_lock)
        {
            EnsureLoaded();
            if (!CloudIndexKeys.Rekey(_entries, oldKey, newKey, StringComparer.OrdinalIgnoreCase)) return false;
            Persist();
            return true;
        }
    }

    /// <summary>Drops every connection to a document absent from a complete library listing.</summary>
    public void PruneMissing(IEnumerable<string> liveDocIds)
    {
        var live = new HashSet<string>(liveDocIds, StringComparer.Ordinal);
        lock (_lock)
        {
            EnsureLoaded();
            var gone = _entries.Where(kv => !live.Contains(kv.Value.DocId)).Select(kv => kv.Key).ToList();
            if (gone.Count == 0) return;
            foreach (var k in gone) _entries.Remove(k);
            Persist();
        }
    }

    public void Remove(string localPath)
    {
        var key = Normalize(localPath);
        if (key is null) return;
        lock (_lock)
        {
            EnsureLoaded();
            if (_entries.Remove(key)) Persist();
        }
    }

    /// <summary>Forgets every mirror for a document id.</summary>
    public void RemoveByDocId(string docId)
    {
        if (string.IsNullOrWhiteSpace(docId)) return;
        lock (_lock)
        {
            EnsureLoaded();
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            var keys = _entries.Where(kv => string.Equals(kv.Value.DocId, docId, StringComparison.Ordinal))
                               .Select(kv => kv.Key).ToList();
            if (keys.Count == 0) return;
            foreach (var k in keys) _entries.Remove(k);
            Persist();
        }
    }

    /// <summary>Distinct (ordinal) non-empty doc ids currently in the index.</summary>
    public IReadOnlyCollection<string> KnownDocIds()
    {
        lock (_lock)
        {
            EnsureLoaded();
            // A list is returned so callers never enumerate the live dictionary outside the lock.
            return _entries.Values.Select(e => e.DocId)
                           .Where(id => !string.IsNullOrWhiteSpace(id))
                           .Distinct(StringComparer.Ordinal)
                           .ToList();
        }
    }

    private static string? Normalize(string? localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath)) return null;
        // GetFullPath throws on malformed paths. Returning null makes every public method ignore
        // such input instead of throwing. Relative paths resolve against the current directory.
        try { return Path.GetFullPath(localPath); }
        catch { return null; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // This is set before reading, so a failed read is not retried. The next Persist then
        // writes the empty index over the unreadable file.
        _loaded = true;
        try
        {
            if (File.Exists(_path))
            {
                // The deserializer builds an ordinal dictionary. Copying it into a
                // case-insensitive one throws if the file has two keys differing only in case, and
                // that exception ends in the empty-index fallback.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, CloudIndexEntry>>(
                    File.ReadAllText(_path), JsonOptions);
                _entries = loaded is null
                    ? new Dictionary<string, CloudIndexEntry>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, CloudIndexEntry>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("cloudlibrary", "Cloud index could not be read; starting from an empty index.", ex);
            _entries = new Dictionary<string, CloudIndexEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs under _lock from the callers. A failed save is only logged; the in-memory index stays
    /// changed and is written again on the next successful save.
    /// </summary>
    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // This creates the folder on first save, so a fresh profile needs no setup.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, JsonOptions));
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("cloudlibrary", "Cloud index could not be saved.", ex);
        }
    }
}
