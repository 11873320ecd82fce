using System.IO;
using System.Text.Json;
using System.Windows;
using TaldaTo;

namespace Markdly.Services;

/// <summary>
/// Central factory for <see cref="DiagnosticUploader"/>. Owns the <see cref="ILanvabexStorage"/>
/// access: resolving the session token and running a manual upload both go through here, so the
/// Settings Account view and the crash dialog resolve credentials identically and need not
/// depend on each other.
/// </summary>
public static class DiagnosticUploaderFactory
{
    /// <summary>
    /// Account storage, created on first use so an unhandled exception thrown off the UI thread
    /// can still resolve storage for the identity Bearer.
    /// </summary>
    private static ILanvabexStorage? _storage;

    /// <summary>
    /// Resolves the current session token as the Bearer, or null when signed out or when the
    /// stored session cannot be read.
    /// </summary>
    public static async Task<string?> ResolveBasAsync()
    {
        // Read failures come back as Unavailable, so this returns null for both signed-out and
        // unreadable sessions; callers that must tell them apart use ReadSessionAsync.
        var read = await ReadSessionAsync().ConfigureAwait(false);
        return read.Token;
    }

    /// <summary>
    /// Reads the active session without ever reporting a transient storage failure as
    /// "signed out". Callers must use <see cref="DiagnosticsSessionRead.Status"/> before clearing
    /// account UI or showing sign-in copy.
    /// </summary>
    public static async Task<DiagnosticsSessionRead> ReadSessionAsync(CancellationToken ct = default)
    {
        try
        {
            // Storage is created lazily on the first read. The ??= is not synchronized, so two
            // racing first reads may each create an instance.
            _storage ??= LanvabexStorageFactory.CreateDefault("markdly");
            return await SessionTokenReader.ReadAsync(_storage, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth",
                "Reading the stored session failed; treating it as unknown, never as signed out.", ex);
            return DiagnosticsSessionRead.Unavailable;
        }
    }

    /// <summary>
    /// Creates a configured <see cref="DiagnosticUploader"/> wired to the shared identity storage
    /// so both the Account view's "Send diagnostic report" and
    /// automatic upload on unhandled exceptions use the same identity session.
    /// </summary>
    public static DiagnosticUploader CreateUploader()
    {
        return new DiagnosticUploader(
            basAccessor: ResolveBasAsync,
            statsProvider: CurrentStats,
            diagnosticsEnabled: () =>
            {
                try
                {
                    // Any exception while reading settings, for example during shutdown, is
                    // treated as opted out.
                    return Application.Current is App app && app.Settings.DiagnosticsEnabled;
                }
                catch
                {
                    return false;
                }
            },
            analyticsTrack: (name, props) =>
            {
                if (props is IDictionary<string, object> dict)
                {
                    // Null values are filtered here because the tracking call takes non-null
                    // values, and a manual short code can be null.
                    AnalyticsService.Track(name, dict.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value));
                }
            });
    }

    /// <summary>
    /// Builds the current daily-floor signal snapshot from live app state. Main thread only (it
    /// reads WPF/UI state); the crash handler calls it on the UI thread and hands the result to the
    /// background upload paths, so those paths never touch UI state themselves.
    ///
    /// Open document count is 0 or 1. Recent save failures reads App.Settings.RecentSaveFailures.
    /// Pandoc availability is checked via a PATH probe cached for the process lifetime. MCP write
    /// access mirrors App.Settings.McpWriteAccessEnabled.
    /// </summary>
    public static MarkdlyDiagnosticStats CurrentStats()
    {
        var openCount = 0;
        var saveFailures = 0;
        var mcpWriteEnabled = false;
        try
        {
            if (Application.Current is App app)
            {
                // A document count only means something when a main window exists.
                if (Application.Current.MainWindow is MainWindow win)
                {
                    // The value is 1 when the main window has a document and 0 otherwise, so it is
                    // never a count of tabs.
                    openCount = win.HasOpenDocument ? 1 : 0;
                }
                saveFailures = app.Settings.RecentSaveFailures;
                mcpWriteEnabled = app.Settings.McpWriteAccessEnabled;
            }
        }
        catch
        {
            // Best-effort: partial state still builds valid daily-floor telemetry.
        }

        return new MarkdlyDiagnosticStats(
            OpenDocumentCount: openCount,
            RecentSaveFailures: saveFailures,
            PandocAvailable: IsPandocAvailable(),
            McpWriteAccessEnabled: mcpWriteEnabled);
    }

    /// <summary>
    /// Probes for pandoc on PATH without spawning a subprocess. Result is cached for the process
    /// lifetime — if the user installs pandoc, a relaunch picks it up.
    /// </summary>
    private static bool? _pandocAvailableCached;

    private static bool IsPandocAvailable()
    {
        if (_pandocAvailableCached.HasValue)
        {
            return _pandocAvailableCached.Value;
        }
        // A missing PATH variable splits into one empty segment, which is skipped, so the result
        // is false.
        foreach (var raw in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Only the exact name pandoc.exe is checked; other extensions that PATHEXT may
                // allow are not probed.
                if (File.Exists(Path.Combine(raw, "pandoc.exe")))
                {
                    _pandocAvailableCached = true;
                    return true;
                }
            }
            catch
            {
                // PATH probe is best-effort; skip malformed segments.
            }
        }
        _pandocAvailableCached = false;
        return false;
    }

    /// <summary>
    /// Increments the daily-floor save-failure counter (capped at 1000), persists the settings
    /// and logs the failure.
    /// </summary>
    public static void NoteSaveFailure(Exception? ex = null)
    {
        try
        {
            if (Application.Current is App app)
            {
                // The counter is capped at 1000, so repeated failures never grow it without bound.
                app.Settings.RecentSaveFailures = Math.Min(app.Settings.RecentSaveFailures + 1, 1000);
                app.Settings.Save();
                DiagnosticLogBuffer.Shared.Warn("save", $"Document save failed (count={app.Settings.RecentSaveFailures}).", ex);
            }
            else
            {
                DiagnosticLogBuffer.Shared.Warn("save", "Document save failed.", ex);
            }
        }
        catch (Exception bookkeepingEx)
        {
            // Bookkeeping failures are logged rather than rethrown, so a failure in settings save
            // never hides the original save error from the caller.
            DiagnosticLogBuffer.Shared.Error("save", "NoteSaveFailure bookkeeping failed.", bookkeepingEx);
        }
    }
}
