namespace Stickily.Services;

/// <summary>
/// A bounded, thread-safe ring of the most recent log lines for diagnostic reports. Entries
/// below <see cref="MinLevel"/> are dropped at write time; every message is redacted.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    public enum LogLevel { Debug, Information, Warning, Error }

    public sealed record Entry(DateTimeOffset At, string Level, string Category, string Message, string? Exception);

    public const int Capacity = 500;

    /// <summary>Verbose logging switches itself off after this long.</summary>
    public static readonly TimeSpan VerboseWindow = TimeSpan.FromHours(24);

    public static DiagnosticLogBuffer Shared { get; } = new();

    private readonly object _sync = new();
    private readonly Queue<Entry> _entries = new();

    public LogLevel MinLevel { get; set; } = LogLevel.Information;

    public void Add(string level, string category, string message, Exception? exception = null)
    {
        if (Rank(level) < MinLevel) return;
        var entry = new Entry(DateTimeOffset.UtcNow, level, category, LogRedaction.Redact(message),
            exception is null ? null : exception.GetType().Name + ": " + LogRedaction.Redact(exception.Message));
        lock (_sync)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > Capacity) _entries.Dequeue();
        }
    }

    /// <summary>A copy of the current contents, oldest first.</summary>
    public IReadOnlyList<Entry> Snapshot()
    {
        lock (_sync) return _entries.ToArray();
    }

    /// <summary>
    /// Applies the verbose setting to <see cref="MinLevel"/>. Returns whether verbose logging is
    /// in effect and whether its window has just run out (the caller then clears the setting).
    /// </summary>
    public (bool Verbose, bool Expired) CheckVerboseExpiry(bool verboseEnabled, DateTimeOffset? enabledAt)
    {
        // A verbose flag without a start time has nothing to count from and is treated as expired.
        var expired = verboseEnabled && (enabledAt is not { } at || DateTimeOffset.UtcNow - at >= VerboseWindow);
        var verbose = verboseEnabled && !expired;
        MinLevel = verbose ? LogLevel.Debug : LogLevel.Information;
        return (verbose, expired);
    }

    private static LogLevel Rank(string level) => level.ToLowerInvariant() switch
    {
        "debug" or "trace" => LogLevel.Debug,
        "warn" or "warning" => LogLevel.Warning,
        "error" or "fatal" => LogLevel.Error,
        _ => LogLevel.Information,
    };
}
