/*
 * Installs process-wide handlers for unhandled AppDomain exceptions and unobserved task
 * exceptions, sending each to the shared diagnostic buffer and to a rotating crash.log under the
 * app data directory. Install is guarded so repeated calls register the handlers only once, and
 * every logging step swallows its own failures so reporting cannot raise a second exception.
 */
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Last-resort diagnostics for failures that escape <see cref="DiagnosticFailureLog"/>.
/// </summary>
internal static class CrashHandler
{
    private static int installed;

    public static void Install()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and proceeds.
        if (Interlocked.Exchange(ref installed, 1) != 0) return;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Capture("appdomain", e.ExceptionObject as Exception, e.IsTerminating);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Capture("task", e.Exception, false);
            // Marks the exception as handled so the runtime does not escalate it.
            e.SetObserved();
        };
    }

    /// <summary>No-op in this client.</summary>
    public static void InstallDispatcherHook() { }

    private static void Capture(string source, Exception? ex, bool terminating)
    {
        try
        {
            var summary = $"Unhandled exception ({source}, terminating={terminating}).";
            DiagnosticLogBuffer.Shared.Add("error", "crash", summary, ex);
            TryAppendCrashLog(source, terminating, ex);
        }
        catch
        {
            // Never let the crash reporter itself throw.
        }
    }

    private static void TryAppendCrashLog(string source, bool terminating, Exception? ex)
    {
        try
        {
            var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var body = ex == null ? "(no exception object)" : ex.ToString();
            // The exception text is redacted before it is written to disk.
            var line = $"{stamp} ERROR crash Unhandled exception ({source}, terminating={terminating}). {LogRedaction.Redact(body)}{Environment.NewLine}";
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            var path = Path.Combine(AppPaths.AppDataDirectory, "crash.log");
            var backup = Path.Combine(AppPaths.AppDataDirectory, "crash.log.1");
            // Rotates at 10 MiB, overwriting any earlier crash.log.1, so at most two crash files
            // exist.
            if (File.Exists(path) && new FileInfo(path).Length >= 10 * 1024 * 1024) File.Move(path, backup, overwrite: true);
            File.AppendAllText(path, line);
        }
        catch
        {
            // ignore
        }
    }
}
