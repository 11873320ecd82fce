using System;
using System.IO;
using System.Threading.Tasks;
using TalviDex;
using Diskaroo.ViewModels;
using Gtk;

namespace Diskaroo;

static class Program
{
    /// <summary>
    /// The app's single long-lived error forwarder, kept reachable from a
    /// static field for the whole process.
    /// </summary>
    private static TalviDex.Diagnostics.ErrorFirehoseService? _firehose;

    [STAThread]
    public static int Main(string[] args)
    {
        // A working directory that can't be read or no longer exists gets
        // re-rooted at $HOME (or '/').
        if (OperatingSystem.IsLinux())
        {
            // GetCurrentDirectory throws once the working directory has been deleted, and this
            // runs before any crash handler exists.
            string? cwd = null;
            try { cwd = Directory.GetCurrentDirectory(); }
            catch (Exception)
            {
                // Nothing must throw before the handlers below install.
            }
            if (cwd is null || !Directory.Exists(cwd))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                // Falls back to '/' when HOME is unset, empty or missing, so SetCurrentDirectory
                // always gets a directory that can exist.
                Directory.SetCurrentDirectory(
                    !string.IsNullOrEmpty(home) && Directory.Exists(home) ? home : "/");
            }
        }

        // Install the crash handlers before anything else, including the
        // Velopack updater.
        Services.CrashHandler.InstallProcessWide();
        Services.CrashHandler.InstallDispatcher();

        // Runs after the crash handlers so that failures during updater startup still get
        // reported.
        Services.Updates.UpdateProviderRegistry.HandleStartup(args);

        var app = Application.New("dev.lanvabex.diskaroo", Gio.ApplicationFlags.FlagsNone);

        // Marshal every TaldaTo-initiated callback onto the GLib main
        // loop before anything else, so the AccountService constructed in
        // MainWindowViewModel is covered too.
        UiDispatcher.Initialize(action =>
        {
            // The return value of false removes the idle source after one run, so each posted
            // action executes exactly once.
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception that escapes an idle callback would reach the GLib main loop,
                    // so it is logged here instead.
                    Services.DiagnosticLogBuffer.Shared.Error("ui", "marshalled UI callback threw", ex);
                }
                return false;
            });
        });

        Gtk.MainWindow? shell = null;
        app.OnActivate += (_, _) =>
        {
            // A second activation, such as launching the app again, only raises the existing
            // window and builds no second view model.
            if (shell != null) { shell.Present(); return; }
            // Started as fire-and-forget on the thread pool so that opening the window never waits
            // on error forwarding.
            _ = Task.Run(InitFirehoseAsync);
            var vm = new MainWindowViewModel();
            shell = new Gtk.MainWindow(app, vm);
            shell.Present();
            vm.InitializeAsync();
        };

        return app.RunWithSynchronizationContext(null);
    }

    private static async Task InitFirehoseAsync()
    {
        try
        {
            // Assigned to the static field so the service stays reachable for as long as the
            // process runs.
            _firehose = new TalviDex.Diagnostics.ErrorFirehoseService(
                TalviDex.LinuxFileStorage.ForAppSlug(
                    Diskaroo.Constants.Identity.AppSlug), Diskaroo.Constants.Identity.AppSlug, Diskaroo.Constants.Version);
            await _firehose.InitAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort forwarding only; it must never break the app.
        }
    }
}
