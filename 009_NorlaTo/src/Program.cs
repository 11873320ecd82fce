using System;
using NorlaTo.Gtk;
using NorlaTo.Services;
using NorlaTo.Services.Updates;
using NorlaTo.Utilities;

namespace NorlaTo;

/// <summary>
/// Entry point. Directory guard first, then the update hook, the crash trail and stderr, before
/// the GTK application exists. One process owns the application id: a second launch hands its
/// command line to the first (<see cref="NorlaToApp.OnLaunchedAgain"/>).
/// </summary>
internal static class Program
{
    /// <summary>Watches the GLib main loop (stalls, input backlog) and names the work that held it.</summary>
    public static MainLoopWatchdog MainLoop { get; private set; } = null!;

    /// <summary>Runs an action on the GLib main loop, at idle priority, timed by <see cref="MainLoop"/>.</summary>
    public static readonly Action<Action> Later = action =>
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            MainLoop?.Began(MainLoopWatchdog.WorkName(action));
            try { action(); }
            finally { MainLoop?.Ended(); }
            return false;
        });

    [STAThread]
    public static int Main(string[] args)
    {
        StartupDirectoryGuard.Apply();
        UpdateProviderFactory.HandleStartup();

        // The previous session's crash evidence is read before this one's stderr replaces it.
        var stateDir = System.IO.Path.GetDirectoryName(Log.Path)!;
        SessionTrail.BeginSession(stateDir, System.IO.Path.Combine(stateDir, "crash.log"), Constants.Version,
            Environment.ProcessId, SessionTrail.IsRunningNorlaTo,
            (pid, started) => NativeCrashClues.ForDeadSession(stateDir, pid, started),
            () => NativeCrashClues.StderrTail(stateDir));
        NativeCrashClues.KeepStderr(stateDir);
        NativeCrashClues.ApplyRendererFallback(stateDir, SessionTrail.PreviousDiedInEditor, Constants.Version);
        CrashHandler.Install();

        var app = global::Gtk.Application.New(Constants.BundleId, global::Gio.ApplicationFlags.HandlesCommandLine);

        MainLoop = new MainLoopWatchdog(MainLoopWatchdog.MonotonicClock(), Later, report =>
        {
            if (report.IsStall) Log.Warn(report.Message, "watchdog");
            else Log.Info(report.Message, "watchdog");
        })
        { Context = () => SessionTrail.RecentSteps() };
        TalviDex.UiDispatcher.Initialize(Later);

        NorlaToApp? shell = null;
        app.OnStartup += (_, _) =>
        {
            // The display exists from startup on, so its input queue can be watched.
            if (DisplayInputProbe.ForDefaultDisplay() is { } pending) MainLoop.WatchDisplayInput(pending);
            MainLoop.Start();
        };
        app.OnCommandLine += (_, e) =>
        {
            var argv = e.CommandLine.GetArguments(out var argc);
            var cli = argv.Length > 0 ? argv[1..] : argv;
            if (shell is null)
            {
                shell = new NorlaToApp(app);
                shell.Start(cli);
            }
            else
            {
                shell.OnLaunchedAgain(cli);
            }
            // The launch that handed this command line over waits until GLib frees it: drop our wrapper now and
            // collect the signal's other wrappers once the handler has returned.
            e.CommandLine.Dispose();
            Later(() => { GC.Collect(); GC.WaitForPendingFinalizers(); });
            return 0;
        };
        app.OnActivate += (_, _) => shell?.OnReactivated();

        var code = app.RunWithSynchronizationContext([Environment.ProcessPath ?? "norlato", .. args]);
        SessionTrail.EndSession();
        return code;
    }
}
