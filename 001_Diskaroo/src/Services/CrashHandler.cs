using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo.Diagnostics;
using TalviDex.Diagnostics;

namespace Diskaroo.Services;

/// <summary>
/// Installs hooks that capture otherwise-silent, fatal managed exceptions: the unhandled exception in
/// the .NET AppDomain and the unobserved exception of a faulted task. Both land a severity-ERROR
/// <c>crash</c> entry in <see cref="DiagnosticLogBuffer.Shared"/> and a fatal record in a durable
/// <c>crash.log</c> file under <see cref="DiagnosticPaths.LogsDirectory"/>, so a crash returns
/// a stack trace after the fact.
///
/// <para>The crash-log file is created lazily on the first fatal event (no empty <c>crash.log</c> in
/// the normal case), size-capped at 10 MB (rename to <c>.1</c>, single back-up) and the back-up is
/// aged out after 7 days.</para>
/// </summary>
internal static class CrashHandler
{
    private const string Category = "crash";
    private const string crashLogFileName = "crash.log";

    /// <summary>The durable crash log file.</summary>
    private static string CrashLogFile => Path.Combine(DiagnosticPaths.LogsDirectory, crashLogFileName);

    private static readonly object FileGate = new();

    /// <summary>
    /// Process-wide safety nets: an unhandled exception escaping any managed thread lands here instead of
    /// vanishing. Idempotent (a second install is a no-op).
    /// </summary>
    public static void InstallProcessWide()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and subscribes.
        // Later calls add no duplicate handlers.
        if (Interlocked.Exchange(ref installedProcessWide, 1) != 0) return;

        // ExceptionObject need not be an Exception. In that case the exception argument is null
        // and the object's own text becomes the detail.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("AppDomain.UnhandledException", e.ExceptionObject as Exception,
                (e.ExceptionObject as Exception)?.ToString() ?? e.ExceptionObject?.ToString());

        // A faulted task nobody awaited — the silent-death half AppDomain.UnhandledException misses.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TaskScheduler.UnobservedTaskException", e.Exception, e.Exception?.ToString());
            // Marking it observed after logging keeps the runtime from escalating the same fault
            // further.
            e.SetObserved();
        };
    }

    private static int installedProcessWide;

    /// <summary>Marks the dispatcher hook as installed; a second call is a no-op.</summary>
    public static void InstallDispatcher()
    {
        if (Interlocked.Exchange(ref installedDispatcher, 1) != 0) return;
    }

    private static int installedDispatcher;

    /// <summary>
    /// Captures a fatal managed crash, writing a severity-ERROR entry into the shared
    /// <see cref="DiagnosticLogBuffer"/> and a fatal record in the durable crash log. The line is run
    /// through <see cref="LogRedaction.Redact"/> before it reaches the file.
    /// </summary>
    private static void Write(string hook, Exception? exception, string? detail)
    {
        // Each sink has its own try, so a failing ring write still lets the file write run.
        // Nothing here may throw out of a crash hook.
        try { DiagnosticLogBuffer.Shared.Error(Category, $"fatal hook={hook}", exception); } catch { }

        try
        {
            var line = LogRedaction.Redact($"{DateTimeOffset.UtcNow:O} [ERROR] [{Category}] fatal hook={hook} " +
                                           $"{detail ?? "(no detail)"}") + Environment.NewLine;
            var dir = DiagnosticPaths.LogsDirectory;
            Directory.CreateDirectory(dir);
            // One lock covers both prune and append, so concurrent crashes can't rotate the file
            // between another thread's size check and its write.
            lock (FileGate)
            {
                // Rotation is checked before appending, so the live file can pass the cap by one
                // line before it is moved aside.
                PruneIfNeeded(dir);
                File.AppendAllText(CrashLogFile, line, Encoding.UTF8);
            }
        }
        catch { }
    }

    private static int maxCrashLogBytes = 10 * 1024 * 1024;  // 10 MB
    private const int RetentionDays = 7;

    /// <summary>
    /// Rotates / prunes the durable crash log: rename to <c>.1</c> past the size cap (one back-up),
    /// and delete a back-up older than <see cref="RetentionDays"/>.
    /// </summary>
    private static void PruneIfNeeded(string dir)
    {
        try
        {
            var live = Path.Combine(dir, crashLogFileName);
            var backup = Path.Combine(dir, crashLogFileName + ".1");

            // Rotate the live file when it's past the cap: rename to .1 (dropping any prior back-up),
            // so the next fatal lands in a fresh crash.log without unbounded growth.
            if (File.Exists(live) && new FileInfo(live).Length >= maxCrashLogBytes)
            {
                // File.Move without overwrite throws if the target exists, so the old back-up is
                // deleted first.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(live, backup);
            }

            // Age out a stale back-up by its last-write timestamp.
            if (File.Exists(backup))
            {
                // A back-up is no longer written after rotation, so its last-write time is roughly
                // the rotation time. Pruning only runs when a crash is being written, so an
                // 8-day-old back-up lingers until the next one.
                var age = DateTimeOffset.UtcNow - new FileInfo(backup).LastWriteTimeUtc;
                if (age.TotalDays > RetentionDays) File.Delete(backup);
            }
        }
        catch { }
    }
}
