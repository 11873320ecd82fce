using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Last-resort diagnostics for exceptions nothing else caught: written to the log and to a
/// crash.log beside it (redacted), so the next launch's session report can find them.
/// </summary>
internal static class CrashHandler
{
    private static int installed;

    public static void Install()
    {
        // Interlocked makes repeated or concurrent Install calls attach the handlers only once.
        if (Interlocked.Exchange(ref installed, 1) != 0) return;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Capture("appdomain", e.ExceptionObject as Exception, e.IsTerminating);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Capture("task", e.Exception, false);
            e.SetObserved();
        };
    }

    private static void Capture(string source, Exception? ex, bool terminating)
    {
        try
        {
            var summary = $"Unhandled exception ({source}, terminating={terminating}).";
            if (ex is null) Log.Error(summary, "crash");
            else Log.Error(summary, ex, "crash");

            var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var dir = Path.GetDirectoryName(Log.Path)!;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "crash.log");
            // Rotates at 10 MiB into crash.log.1, so at most two files exist.
            if (File.Exists(path) && new FileInfo(path).Length >= 10 * 1024 * 1024)
                File.Move(path, path + ".1", overwrite: true);
            // The shape SessionTrail.ParseCrashLog reads: a column-0 header, then the indented stack.
            var head = ex is null ? "NoException" : $"{ex.GetType().FullName}: {LogRedaction.Redact(ex.Message)}";
            var stack = string.Concat((ex?.StackTrace ?? "").Split('\n').Select(l => $"    {LogRedaction.Redact(l.Trim())}{Environment.NewLine}"));
            File.AppendAllText(path, $"{stamp} [ERROR] uncaught {source}: {head}{Environment.NewLine}{stack}");
        }
        catch
        {
            // Never let the crash reporter itself throw.
        }
    }
}
