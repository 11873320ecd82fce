using System;
using System.Collections.Concurrent;
using Markdly.Utilities;
using Microsoft.Extensions.Logging;

namespace Markdly.Services;

/// <summary>
/// Backwards-compatible facade that the <c>MarkdlyDiagnosticLog.*</c>
/// callsites depend on. Every Info/Warn/Error/Debug call forwards to two
/// sinks at once:
///
///   1. <see cref="DiagnosticLogBuffer.Shared"/> — the in-memory ring that
///      powers the AI Help → Diagnostics context block (preserved).
///   2. <see cref="ILogger"/> bound to <see cref="FileLoggerProvider"/> — a
///      daily-rolling file under <see cref="AppPaths.LogsDirectory"/> with
///      7-day retention. This is the durable record.
///
/// Decision: wrap rather than globally replace. Avoids churn across every
/// callsite, keeps the in-app diagnostics panel pristine, and gives the file
/// writer a single choke point.
///
/// <see cref="Init"/> should run early in startup, before the user can
/// interact. After <see cref="Shutdown"/> the facade silently drops file
/// writes; the in-memory ring still receives them.
///
/// Thread-safety: every method here can be called from any thread. Init guards
/// against double-construction via a lock; writes are non-blocking (the file
/// provider queues to a background thread).
/// </summary>
public static class MarkdlyDiagnosticLog
{
    private static readonly object _sync = new();
    private static FileLoggerProvider? _fileProvider;
    private static ILogger? _logger;

    public const string FilePrefix = "markdly";

    /// <summary>
    /// Wire the file sink. Idempotent — safe to call multiple times. Should
    /// be invoked once early in startup, before any UI work, so every
    /// subsequent message lands in the file from the very first line. If
    /// constructing the provider fails, the file sink stays off and the
    /// in-memory ring continues to function for the diagnostics panel.
    /// </summary>
    public static void Init()
    {
        // The lock covers check and construction so two threads cannot both build providers
        // holding the same day's file.
        lock (_sync)
        {
            // Already wired up — second call is a no-op.
            if (_fileProvider is not null) return;

            try
            {
                _fileProvider = new FileLoggerProvider(
                    AppPaths.LogsDirectory,
                    FilePrefix,
                    LogLevel.Information);
                // The category is the prefix, so every file line carries the tag "markdly"; the
                // real category rides in the message.
                _logger = _fileProvider.CreateLogger(FilePrefix);
            }
            catch
            {
                // Disk / permission failure on first launch. The app already
                // continues to function via the in-memory ring; the file sink
                // will retry on the next run. No user-facing behaviour here.
                _fileProvider = null;
                _logger = null;
            }
        }
    }

    /// <summary>Log at Information level (mirrors legacy <see cref="DiagnosticLogBuffer.Add"/>).</summary>
    public static void Info(string category, string message)
        => Write(LogLevel.Information, "info", category, message, exception: null);

    /// <summary>Log at Warning level — corresponds to legacy <c>Level = "warn"</c>.</summary>
    public static void Warn(string category, string message, Exception? ex = null)
        => Write(LogLevel.Warning, "warn", category, message, ex);

    /// <summary>Log at Error level — corresponds to legacy <c>Level = "error"</c>.</summary>
    public static void Error(string category, string message, Exception? ex = null)
        => Write(LogLevel.Error, "error", category, message, ex);

    /// <summary>Log at Debug level — auto-suppressed when verbose mode is off.</summary>
    public static void Debug(string category, string message)
        => Write(LogLevel.Debug, "debug", category, message, exception: null);

    /// <summary>
    /// Update the ring's verbose flag and the file provider's minimum level
    /// together.
    /// </summary>
    public static void SetVerbose(bool on)
    {
        DiagnosticLogBuffer.VerboseEnabled = on;

        lock (_sync)
        {
            // Under the lock so it cannot race Shutdown disposing the provider.
            _fileProvider?.SetMinLevel(on ? LogLevel.Debug : LogLevel.Information);
        }

        // Surface the toggle decision so users debugging "is capture on?"
        // see it in the log itself. Lands in both sinks via Info.
        Info("diagnostics", on
            ? "Verbose diagnostic logging enabled (auto-disables after 24h)."
            : "Verbose diagnostic logging disabled.");
    }

    // Common writer — feeds both sinks and centralises the format. The buffer
    // is always written (so the in-app panel still shows everything that
    // matters), and the file is written based on the provider's runtime level.
    private static void Write(LogLevel level, string bufferLevel, string category, string message, Exception? exception)
    {
        // In-memory ring — unchanged shape, gated by buffer's own verbose flag.
        DiagnosticLogBuffer.Shared.Add(bufferLevel, category, message, exception);

        try
        {
            // Read once into a local so a concurrent Shutdown nulling the field cannot cause a
            // null dereference between check and use.
            var logger = _logger;
            if (logger is null) return;

            // Forward to ILogger through the LoggerExtensions.Log overloads,
            // with or without the exception.
            if (exception is not null)
            {
                // The exception goes in as its own argument so the file logger appends its stack
                // trace after the message.
                logger.Log(level, exception, "{Category}: {Message}", category, message);
            }
            else
            {
                logger.Log(level, "{Category}: {Message}", category, message);
            }
        }
        catch
        {
            // Logger threw — silently drop. We refuse to crash the app for
            // a sink failure.
        }
    }

    /// <summary>
    /// Decide whether to auto-disable verbose mode based on the 24-hour
    /// window. Called once during startup after settings load. Mutates the
    /// passed settings instance and persists when the window has elapsed.
    /// </summary>
    public static void CheckVerboseExpiry(Models.AppSettings settings)
    {
        if (!settings.VerboseDiagnosticsEnabled)
        {
            return;
        }

        var enabledAt = settings.VerboseDiagnosticsEnabledAt;
        // A missing timestamp clears the flag at once instead of starting a new 24-hour window.
        if (enabledAt is null)
        {
            // No timestamp recorded — treat as expired so a stale flag from
            // a partial-crash settings write doesn't leave us chattering.
            settings.VerboseDiagnosticsEnabled = false;
            settings.Save();
            return;
        }

        // Exactly 24 hours is not yet expired; only strictly longer disables.
        if (DateTimeOffset.UtcNow - enabledAt.Value > TimeSpan.FromHours(24))
        {
            settings.VerboseDiagnosticsEnabled = false;
            settings.VerboseDiagnosticsEnabledAt = null;
            settings.Save();
        }
    }

    /// <summary>
    /// Tear the file sink down, near the very end of shutdown so any final
    /// records have drained to disk. Disposing here joins the background
    /// writer with a 2-second cap, then releases the file handle.
    /// </summary>
    public static void Shutdown()
    {
        lock (_sync)
        {
            try
            {
                _fileProvider?.Dispose();
            }
            catch
            {
                // ignore — shutdown failure must not surface
            }
            // Cleared even if Dispose threw, so later writes drop the file sink and Init can build
            // a new provider.
            _fileProvider = null;
            _logger = null;
        }
    }
}
