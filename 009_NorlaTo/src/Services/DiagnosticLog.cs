namespace NorlaTo.Services;

/// <summary>One retained log event, already scrubbed at capture time.</summary>
public sealed record DiagnosticLogEntry(
    string Ts,
    string Level,
    string Category,
    string Msg,
    string? ExceptionType = null,
    string? ExceptionMessage = null);

/// <summary>
/// An in-memory tail of log events for the support bundle: the newest
/// <see cref="Capacity"/> events, kept in addition to the file log. Process-wide singleton.
///
/// Every string is scrubbed at <see cref="Add"/> time through
/// <see cref="Utilities.LogRedaction"/>: only the exception type and its (scrubbed) message
/// are kept, never a stack trace.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    /// <summary>How many of the newest events to keep.</summary>
    public const int Capacity = 200;

    /// <summary>
    /// Lazy's default mode creates exactly one instance even under concurrent first access.
    /// </summary>
    private static readonly Lazy<DiagnosticLogBuffer> Lazy = new(() => new DiagnosticLogBuffer());

    private readonly object sync = new();
    private readonly Queue<DiagnosticLogEntry> entries = new();
    private readonly int capacity;
    private readonly Func<DateTimeOffset> now;

    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null)
    {
        // A capacity of zero or less becomes 1, so the buffer always keeps the newest event.
        this.capacity = Math.Max(1, capacity);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The process-wide buffer.</summary>
    public static DiagnosticLogBuffer Shared => Lazy.Value;

    /// <summary>Record one event, scrubbed here (never stored raw) and capped at the buffer's capacity.</summary>
    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // The entry, including redaction, is built outside the lock, so slow scrubbing never
        // blocks other writers.
        var entry = new DiagnosticLogEntry(
            now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            level,
            category,
            Utilities.LogRedaction.Redact(msg),
            exception?.GetType().Name,
            exception is null ? null : Utilities.LogRedaction.Redact(exception.Message));
        lock (sync)
        {
            entries.Enqueue(entry);
            while (entries.Count > capacity) entries.Dequeue();
        }
    }

    /// <summary>The retained events, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        // The copy lets callers iterate without holding the lock.
        lock (sync) return entries.ToArray();
    }

    /// <summary>The newest <paramref name="max"/> retained events, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        if (max <= 0) return Array.Empty<DiagnosticLogEntry>();
        lock (sync)
            return entries.Count <= max ? entries.ToArray() : entries.Skip(entries.Count - max).ToArray();
    }
}

/// <summary>
/// Hourly per-reason suppression for diagnostic uploads: at most one upload per
/// <see cref="Window"/> per distinct reason.
///
/// The timestamp store is injected as <c>read</c>/<c>write</c> callbacks, keeping this type
/// pure and testable. A lock makes the check-and-record step atomic.
/// </summary>
public sealed class DiagnosticThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly Func<IDictionary<string, long>> read;
    private readonly Action<IDictionary<string, long>> write;
    private readonly Func<DateTimeOffset> now;
    private readonly object sync = new();

    public DiagnosticThrottle(
        Func<IDictionary<string, long>> read,
        Action<IDictionary<string, long>> write,
        Func<DateTimeOffset>? now = null)
    {
        // Null callbacks are rejected at construction, not at first use.
        this.read = read ?? throw new ArgumentNullException(nameof(read));
        this.write = write ?? throw new ArgumentNullException(nameof(write));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True if no kept timestamp exists for this reason, it lies in the future, or it's at least a Window old.</summary>
    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = read();
            // An unknown reason is allowed. This check records nothing; RecordUpload does that.
            if (!map.TryGetValue(terminateReason, out var last)) return true;
            // Stamps are whole seconds, so sub-second precision is lost.
            var elapsed = now() - DateTimeOffset.FromUnixTimeSeconds(last);
            // A stamp in the future allows the upload, so a clock moved backwards can't block a
            // reason indefinitely. For example, last at T: T+59 minutes is false, T+60 minutes is
            // true.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    /// <summary>Replaces this reason's kept timestamp with "now".</summary>
    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            // Read, modify and write happen under one lock, so concurrent records through this
            // instance keep every other reason's stamp.
            var map = read();
            map[terminateReason] = now().ToUnixTimeSeconds();
            write(map);
        }
    }
}
