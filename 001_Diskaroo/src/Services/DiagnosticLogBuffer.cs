using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaldaTo;
using TaldaTo.Diagnostics;
using TalviDex.Diagnostics;

namespace Diskaroo.Services;

/// <summary>
/// A bounded, thread-safe ring of the most recent app log lines, with a minimum severity
/// (below which an entry is DROPPED at write time). Backs the Support → Diagnostics log viewer,
/// with every message redacted.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    public const int Capacity = 200;

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first callers all get the same instance.
    /// </summary>
    private static readonly Lazy<DiagnosticLogBuffer> Lazy = new(() => new());

    private readonly object sync = new();
    private readonly int capacity;
    private readonly Queue<DiagnosticLogEntry> entries = new();
    private readonly Func<DateTimeOffset> now;

    /// <summary>The app-wide buffer Support records into; the same one feeds the log window, so
    /// both read the same ring.</summary>
    public static DiagnosticLogBuffer Shared => Lazy.Value;

    // minLevel is read and written with Volatile so Add can drop an entry before it takes the lock.
    private int minLevelValue = (int)LanvabexLogLevel.Info;

    /// <summary>The minimum severity recorded — entries below it are dropped at write time
    /// (<c>Debug</c> keeps everything; <c>Info</c> drops Debug; <c>Warning</c>
    /// keeps only the serious tiers). Defaults to Info.</summary>
    public LanvabexLogLevel MinLevel
    {
        get => (LanvabexLogLevel)Volatile.Read(ref minLevelValue);
        set => Volatile.Write(ref minLevelValue, (int)value);
    }

    /// <param name="now">The clock used to timestamp entries; defaults to <see cref="DateTimeOffset.UtcNow"/>.</param>
    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null)
    {
        // The capacity is clamped to at least 1, so zero or a negative value still keeps the
        // newest entry.
        this.capacity = Math.Max(1, capacity);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }
    public void Debug(string category, string msg) => Add("debug", category, msg);
    public void Info(string category, string msg) => Add("info", category, msg);

    // Warn/Error are also passed to the error firehose client; Info/Debug never are.
    public void Warn(string category, string msg, Exception? exception = null)
    {
        Add("warn", category, msg, exception);
        // SideTap runs whatever MinLevel is, so the firehose still sees warnings and errors that
        // the ring's floor drops.
        SideTap("warn", category, msg, exception);
    }

    public void Error(string category, string msg, Exception? exception = null)
    {
        Add("error", category, msg, exception);
        SideTap("error", category, msg, exception);
    }

    private static void SideTap(string severity, string category, string msg, Exception? exception)
    {
        // When no firehose client is set, the call is skipped through the null-conditional.
        try { ErrorFirehoseClient.Shared?.Observe(severity, category, msg, exception, null, false, false, true, null); }
        catch { /* telemetry never throws into the logger */ }
    }

    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // The severity floor: a level below MinLevel is dropped here, before it touches any state.
        int lv;
        switch (level)
        {
            case "debug": lv = (int)LanvabexLogLevel.Debug; break;
            case "info": lv = (int)LanvabexLogLevel.Info; break;
            case "warn": lv = (int)LanvabexLogLevel.Warn; break;
            case "error": lv = (int)LanvabexLogLevel.Error; break;
            // An unrecognized level string is ranked as Info for the floor but stored with its
            // original text.
            default: lv = (int)LanvabexLogLevel.Info; break;
        }
        // The floor compares enum values numerically, so a higher LanvabexLogLevel value must mean
        // more severe.
        if (lv < Volatile.Read(ref minLevelValue)) return;

        // The timestamp and redaction are done before taking the lock, so the critical section is
        // only the enqueue and trim.
        var entry = new DiagnosticLogEntry(
            Ts: now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            Level: level,
            Category: category,
            Msg: LogRedaction.Redact(msg),
            ExceptionType: exception?.GetType().Name,
            ExceptionMessage: exception is null ? null : LogRedaction.Redact(exception.Message)
        );
        lock (sync)
        {
            entries.Enqueue(entry);
            while (entries.Count > capacity) entries.Dequeue();
        }
    }

    /// <summary>A copy of the current contents, oldest first — never the live queue.</summary>
    public IReadOnlyList<DiagnosticLogEntry> Snapshot() { lock (sync) return entries.ToArray(); }

    /// <summary>The most recent <paramref name="max"/> entries, oldest first — the ring's tail.
    /// A non-positive <paramref name="max"/> yields an empty list.</summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        if (max <= 0) return Array.Empty<DiagnosticLogEntry>();
        lock (sync)
        {
            // Example: with 200 entries and max 50, the first 150 are skipped and the newest 50
            // are returned, oldest first.
            return entries.Count <= max ? entries.ToArray() : entries.Skip(entries.Count - max).ToArray();
        }
    }
}
