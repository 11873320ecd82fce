using System.Threading.Tasks;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Last-resort diagnostics for sessions that die before the GUI could offer a
/// diagnostic report.
///
/// Hooks the two .NET unhandled-exception paths and appends each exception,
/// with its details redacted, to crash.log in the data directory, so a crash
/// leaves durable evidence on disk.
///
/// Native-level failures (for example a segfault inside WebKit) can't be
/// caught from managed code.
/// </summary>
internal static class CrashHandler
{
    private const long LogRotationBytes = 1024 * 1024;

    private static int installed; // Interlocked exchange — install once even if called twice.

    public static void Install()
    {
        // Exchange returns the previous value, so only the first caller sees zero and registers
        // handlers; a second call would log every crash twice.
        if (Interlocked.Exchange(ref installed, 1) != 0)
        {
            return;
        }

        // Fires for uncaught exceptions on any thread; the runtime's default
        // crash handling still runs after our log entry is written.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Capture("appdomain", e.ExceptionObject as Exception, e.IsTerminating);

        // Faulted tasks whose exception nobody observed. Mark them observed
        // once they are logged.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Logged as non-terminating because an unobserved task fault doesn't end the process
            // once it is marked observed.
            Capture("task", e.Exception, terminating: false);
            e.SetObserved();
        };

        // Trim an oversized log left by earlier sessions.
        PruneCrashLog();
    }

    /// <summary>
    /// Kept as a no-op for callers that already wire it.
    /// </summary>
    public static void InstallDispatcherHook()
    {
    }

    /// <summary>
    /// Must never throw: it runs inside the runtime's crash path, where a second exception would
    /// hide the first.
    /// </summary>
    private static void Capture(string source, Exception? ex, bool terminating)
    {
        try
        {
            var summary = $"Unhandled exception ({source}, terminating={terminating}).";

            // Route through the structured-log buffer as well as the durable crash.log.
            DiagnosticLogBuffer.Shared.Add(
                "error",
                "crash",
                summary,
                ex);

            var ts = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var details = ex?.ToString() ?? "(no exception object)";
            // Details are redacted before they reach disk because exception text can carry user
            // paths or content; the summary has no user data.
            var entry = $"{ts} ERROR crash {summary} {TalviDex.Diagnostics.LogRedaction.Redact(details)}"
                        + Environment.NewLine;

            // The data directory may not exist yet if the app crashes during first start.
            Directory.CreateDirectory(Constants.DataDir);
            AppendWithRotation(Path.Combine(Constants.DataDir, "crash.log"), entry);
        }
        catch
        {
            // Last-ditch only — if the disk is read-only or the sanitizer threw,
            // there's nothing useful left to do.
        }
    }

    private static void PruneCrashLog()
    {
        try
        {
            var path = Path.Combine(Constants.DataDir, "crash.log");
            if (File.Exists(path))
            {
                // An empty append only runs the size check, trimming a log left over from earlier
                // sessions without adding text.
                AppendWithRotation(path, string.Empty);
            }
        }
        catch
        {
            // Failing to trim the log is harmless.
        }
    }

    private static void AppendWithRotation(string path, string content)
    {
        if (File.Exists(path) && new FileInfo(path).Length > LogRotationBytes)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Keep at most half the cap, so after a trim the file must grow by about 512 KiB
            // before it is trimmed again.
            var keepBytes = Math.Min(stream.Length, LogRotationBytes / 2);
            var start = Math.Max(0, stream.Length - keepBytes);
            stream.Seek(start, SeekOrigin.Begin);
            // Reading the whole tail into memory is bounded by the 512 KiB keep size.
            var tail = new byte[stream.Length - start];
            stream.ReadExactly(tail, 0, tail.Length);
            // Truncate then rewrite at offset zero under FileShare.None, so no other writer
            // interleaves while the tail is moved to the front.
            stream.SetLength(0);
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(tail, 0, tail.Length);
        }
        File.AppendAllText(path, content);
    }
}
