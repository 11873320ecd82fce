using System.Net.Http.Headers;
using System.Text.Json;
using TaldaTo;
using TaldaTo.Diagnostics;
using TalviDex.Diagnostics;

namespace SayCopyPaste.Services;

/// <summary>
/// Raised when a usable session token can't be obtained for a diagnostics call. The
/// original exception is kept as the inner exception, so the log still shows the root
/// cause while the UI message stays friendly.
/// </summary>
public sealed class SessionTokenUnavailableException : Exception
{
    public SessionTokenUnavailableException(Exception inner)
        : base("Your account could not be reached on this device just now.", inner)
    {
    }
}

/// <summary>
/// A small, bounded, redaction-run ring buffer of recent diagnostic log entries. Every
/// <see cref="Add"/> / <see cref="Warn"/> / <see cref="Error"/> applies
/// <see cref="LogRedaction.Redact"/> to the message before it is stored, so a crash or
/// feedback report can attach a scrubbed snapshot. Entries are also mirrored to an
/// optional on-disk log.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    /// <summary>The default capacity. Kept intentionally small — this is a crash-report
    /// diagnostic aid, not a general log.</summary>
    public const int Capacity = 200;

    private readonly int capacity;
    private readonly object sync = new();
    private readonly Queue<DiagnosticLogEntry> entries = new();
    private readonly Func<DateTimeOffset> now;
    private readonly DiagnosticDiskLog? diskLog;

    // "Extended diagnostics" session flip.
    // Minimum level admitted by Add(): 0 = debug (the verbose, opt-in window),
    // 1 = info (the always-on default — Debug lines dropped before they're
    // redacted or stored). Read by background threads on every log, so a volatile
    // int rather than a settings re-check per call.
    private static readonly string[] LevelOrder = ["debug", "info", "warn", "warning", "error"];
    private volatile int _minLevelIndex = 1;

    /// <summary>The shared default instance, backed by the shared on-disk log.</summary>
    private static readonly Lazy<DiagnosticLogBuffer> Lazy =
        new(() => new DiagnosticLogBuffer(Capacity, diskLog: DiagnosticDiskLog.Shared));
    public static DiagnosticLogBuffer Shared => Lazy.Value;

    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null,
        DiagnosticDiskLog? diskLog = null)
    {
        // A zero or negative capacity becomes 1, so the buffer always keeps at least the newest
        // entry.
        this.capacity = Math.Max(1, capacity);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.diskLog = diskLog;
    }

    public void Warn(string category, string msg, Exception? exception = null)
    {
        // Add runs before the tap, so the entry is already in the buffer and on disk when the
        // error service sees it.
        Add("warn", category, msg, exception);

        // Tap the error stream off the single write point, inside the buffer
        // (not the call sites) so every caller's Error/Warn is covered.
        SideTap("warn", category, msg, exception);
    }

    public void Error(string category, string msg, Exception? exception = null)
    {
        Add("error", category, msg, exception);
        SideTap("error", category, msg, exception);
    }

    // Swallows its own faults so the diagnostics path can't recurse or throw.
    private static void SideTap(string severity, string category, string msg,
        Exception? exception)
    {
        try
        {
            // A null shared client skips the tap without error.
            ErrorFirehoseClient.Shared?.Observe(severity, category, msg, exception);
        }
        catch
        {
            // never let the tap break the logger.
        }
    }

    /// <summary>
    /// The "Extended diagnostics" session flip (ON enables Debug and everything
    /// above; OFF is the always-on info default). Thread-safe.
    /// </summary>
    public void SetVerbose(bool verbose) => _minLevelIndex = verbose ? 0 : 1; // 0 = debug (see LevelOrder), else info

    /// <summary>True while the verbose window is on (a Debug entry is admitted).</summary>
    public bool IsVerbose => _minLevelIndex == 0;

    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // Matching ignores case, but the entry keeps the level string as the caller passed it.
        // "warn" and "warning" both rank above info, so neither is ever filtered. A null level
        // throws here.
        var resolved = Array.IndexOf(LevelOrder, level.ToLowerInvariant());
        // An unrecognised level ranks as info, so it is kept by default but never treated as a
        // warning or error.
        if (resolved < 0) resolved = 1; // unknown → info
        // While verbose is off, the minimum index is 1 and only debug lines at index 0 are
        // dropped. Dropping happens before redaction and the disk mirror, so a dropped line costs
        // nothing more.
        if (resolved < _minLevelIndex) return; // dropped before we pay for retention

        var entry = new DiagnosticLogEntry(
            now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            level,
            category,
            LogRedaction.Redact(msg),
            exception?.GetType().Name,
            exception is null ? null : LogRedaction.Redact(exception.Message));

        lock (sync)
        {
            // The oldest entries are evicted until the count is back at the limit. With a capacity
            // of 200, the 201st entry removes the first.
            entries.Enqueue(entry);
            while (entries.Count > capacity) entries.Dequeue();
        }

        // Mirror into the on-disk log. Outside the lock: the memory buffer
        // stays fast and the disk layer swallows its own faults.
        diskLog?.AddEntry(entry);
    }

    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        // The copy lets callers enumerate the entries without holding the lock while writers keep
        // adding.
        lock (sync) return entries.ToArray();
    }

    /// <summary>The newest <paramref name="max"/> entries (oldest-first within
    /// that window).</summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        if (max <= 0) return Array.Empty<DiagnosticLogEntry>();
        // With 200 entries and max 50, the first 150 are skipped and the newest 50 are returned,
        // oldest first.
        lock (sync) return entries.Count <= max ? entries.ToArray() : entries.Skip(entries.Count - max).ToArray();
    }
}

/// <summary>
/// Per-reason crash-upload throttle: a given <c>terminate_reason</c> may upload at
/// most once per <see cref="Window"/>, so a repeating crash loop can't spam uploads.
/// The map is read and written through <see cref="SettingsService"/> by default;
/// tests inject the delegates.
/// </summary>
public sealed class DiagnosticThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly Func<string> read;
    private readonly Action<string> write;
    private readonly Func<DateTimeOffset> now;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    // The backing map is cached in memory: Load() parses the stored JSON once,
    // after which reads are served from the cache and only a recorded upload
    // writes back.
    private Dictionary<string, long>? cache;

    private readonly object sync = new();

    public DiagnosticThrottle(
        Func<string>? read = null,
        Action<string>? write = null,
        Func<DateTimeOffset>? now = null)
    {
        this.read = read ?? (() => SettingsService.Instance.Current.DiagnosticThrottle);
        // Each recorded upload saves all settings, not just the throttle map.
        this.write = write ?? ((json) =>
        {
            SettingsService.Instance.Current.DiagnosticThrottle = json;
            SettingsService.Instance.Save();
        });
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True when a crash with this reason may upload: either it never uploaded, or
    /// the last upload is at least <see cref="Window"/> old. Fails open on a missing
    /// or unparseable map (uploading beats silently dropping a real crash).
    /// </summary>
    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // A reason with no recorded upload always uploads, and so does every reason after the
            // map failed to parse.
            if (!map.TryGetValue(terminateReason, out var lastEpoch)) return true;
            var age = now() - DateTimeOffset.FromUnixTimeSeconds(lastEpoch);
            // A negative age means the clock moved back since the last upload, so the upload is
            // allowed rather than blocked for an unknown time. With a last upload at 10:00, a
            // crash at 10:59 is held back and one at 11:00 goes through.
            return age < TimeSpan.Zero || age >= Window;
        }
    }

    /// <summary>Record a successful upload for this reason.</summary>
    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // Times are stored in whole Unix seconds, so the window is measured to the second.
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }

    /// <summary>The cached map, loaded once (fails open to empty).</summary>
    private Dictionary<string, long> Load()
    {
        // Once the map is loaded, later changes to the stored setting are not reread for the life
        // of this instance.
        if (cache is not null) return cache;
        var raw = read();
        if (string.IsNullOrWhiteSpace(raw))
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }
        try
        {
            // A stored JSON null deserialises to null and is treated like an empty map.
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(raw, JsonOptions)
                    ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }
        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is updated before the write, so a failed write still throttles within this
        // process.
        cache = map;
        try { write(JsonSerializer.Serialize(map, JsonOptions)); }
        catch
        {
            // Worst case the throttle doesn't persist and we may double-upload once;
            // never fatal.
        }
    }
}
