namespace SayCopyPaste.Services;

/// <summary>
/// Process-wide crash hooks, installed first thing in Main: an unhandled exception is written to
/// the diagnostic log (mirrored to disk, so the next run's report still carries it), and a faulted
/// task nobody awaited is logged and marked observed instead of being lost.
/// </summary>
public static class CrashCapture
{
    private static int _installed;

    public static void InstallProcessHandlers()
    {
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            DiagnosticLogBuffer.Shared.Error("crash",
                e.IsTerminating ? "unhandled_exception_terminating" : "unhandled_exception", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DiagnosticLogBuffer.Shared.Warn("crash", "unobserved_task_exception", e.Exception.GetBaseException());
            e.SetObserved();
        };
    }
}
