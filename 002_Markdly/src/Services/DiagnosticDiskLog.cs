namespace Markdly.Services;

/// <summary>
/// The durable half of the diagnostic log: wires <see cref="MarkdlyDiagnosticLog"/>'s daily file
/// under <c>AppPaths.LogsDirectory</c> at start-up and flushes it when the process exits.
/// </summary>
public static class DiagnosticDiskLog
{
    private static int _installed;

    /// <summary>Idempotent; runs before any other start-up branch so every path is logged.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        MarkdlyDiagnosticLog.Init();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => MarkdlyDiagnosticLog.Shutdown();
        MarkdlyDiagnosticLog.Info("app", $"Markdly {Utilities.Constants.Version} starting (pid {Environment.ProcessId})");
    }
}
