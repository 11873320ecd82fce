namespace Markdly.Services;

using System.Text.Json;
using TalviDex.Diagnostics;

/// <summary>
/// Local structured diagnostic logger. Backing store: a 200-entry ring (oldest dropped).
///
/// Single shared buffer: share the one instance via <see cref="Shared"/>.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    /// <summary>
    /// Ring capacity — the newest 200 entries are kept, oldest dropped.
    /// </summary>
    public const int Capacity = 200;

    private static readonly Lazy<DiagnosticLogBuffer> Lazy = new(() => new DiagnosticLogBuffer());

    private readonly object _sync = new();
    private readonly Queue<DiagnosticLogEntry> _entries = new();
    private readonly int _capacity;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Process-wide shared buffer.
    /// </summary>
    public static DiagnosticLogBuffer Shared => Lazy.Value;

    /// <summary>When true, <c>Debug(...)</c> entries are retained.</summary>
    public static bool VerboseEnabled { get; set; } = false;

    /// <summary>
    /// Optional bridge that receives every <c>warn</c>/<c>error</c> entry in addition to the
    /// local buffer. A throwing bridge is swallowed.
    /// </summary>
    public static Action<string, string, string, Exception?>? FirehoseBridge { get; set; }

    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null)
    {
        // A capacity of zero or below is raised to 1, so the ring always keeps at least the newest
        // entry.
        _capacity = Math.Max(1, capacity);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // Debug entries are dropped before redaction or locking when verbose mode is off, so they
        // cost nothing and never reach the bridge.
        if (level == "debug" && !VerboseEnabled)
        {
            return;
        }

        var entry = new DiagnosticLogEntry(
            Ts: _now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            Level: level,
            Category: category,
            Msg: LogRedaction.Redact(msg),
            ExceptionType: exception?.GetType().Name,
            ExceptionMessage: exception == null ? null : LogRedaction.Redact(exception.Message));

        lock (_sync)
        {
            _entries.Enqueue(entry);
            // A loop rather than a single dequeue keeps the count at or below capacity even if it
            // was ever exceeded.
            while (_entries.Count > _capacity)
            {
                _entries.Dequeue();
            }
        }

        // The bridge gets the raw msg, not the redacted copy stored locally, and is called outside
        // the lock so a slow bridge never blocks other writers.
        if (level is "warn" or "error" && FirehoseBridge is { } bridge)
        {
            try
            {
                bridge(level, category, msg, exception);
            }
            catch
            {
                // The bridge is fail-soft; the local entry above stands regardless.
            }
        }
    }

    /// <summary>The lowest level kept: "debug" keeps debug entries (verbose mode), anything else starts at info.</summary>
    public string MinLevel
    {
        get => VerboseEnabled ? "debug" : "info";
        set => VerboseEnabled = string.Equals(value, "debug", StringComparison.Ordinal);
    }

    public void Debug(string category, string msg)
    {
        Add("debug", category, msg);
    }

    public void Info(string category, string msg)
    {
        Add("info", category, msg);
    }

    public void Warn(string category, string msg, Exception? ex = null)
    {
        Add("warn", category, msg, ex);
    }

    public void Error(string category, string msg, Exception? ex = null)
    {
        Add("error", category, msg, ex);
    }

    /// <summary>Snapshot of the current buffer, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        lock (_sync)
        {
            return _entries.ToArray();
        }
    }

    /// <summary>
    /// Snapshot of the last <paramref name="max"/> entries (tail of <see cref="Snapshot"/>),
    /// oldest first.
    /// </summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        if (max <= 0)
        {
            return Array.Empty<DiagnosticLogEntry>();
        }

        lock (_sync)
        {
            // Skip walks the queue from the oldest end: with 200 entries and max 50, the first 150
            // are skipped and the newest 50 returned oldest first.
            return _entries.Count <= max
                ? _entries.ToArray()
                : _entries.Skip(_entries.Count - max).ToArray();
        }
    }
}

/// <summary>Per-entry structured log record.</summary>
public sealed record DiagnosticLogEntry(
    string Ts,
    string Level,
    string Category,
    string Msg,
    string? ExceptionType = null,
    string? ExceptionMessage = null);
