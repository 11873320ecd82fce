using Gio;
using GLib;
using Gtk;
using Application = Gtk.Application;

namespace SayCopyPaste;

/// <summary>
/// Entry point. It anchors the working directory, installs crash handlers and lets the updater see
/// the arguments before any GTK object exists. Then it runs a single-instance GTK application.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (OperatingSystem.IsLinux())
        {
            // GLib.File.NewForPath("") throws a native GErr when the working directory doesn't
            // exist — e.g. when the desktop environment launches us from a cwd that has since
            // been deleted. Anchor to a directory that actually exists.
            string? cwd = null;
            try { cwd = Directory.GetCurrentDirectory(); } catch (Exception) { }
            if (cwd is null || !Directory.Exists(cwd))
            {
                string? home = Environment.GetEnvironmentVariable("HOME");
                Directory.SetCurrentDirectory(!string.IsNullOrEmpty(home) && Directory.Exists(home) ? home : "/");
            }
        }

        Services.CrashCapture.InstallProcessHandlers();
        Update.UpdateService.HandleStartup(args);

        // Read the launcher arguments up front so that a first launch from "See Trial Offers"
        // opens the offers instead of the initial window.
        bool seeOffersOnFirstActivate = Platform.Linux.LauncherActions.RequestsSeeOffers(args);
        Application app = Application.New("dev.lanvabex.saycopypaste", ApplicationFlags.DefaultFlags);
        SimpleAction seeOffers = SimpleAction.New("see-offers", null);
        app.AddAction(seeOffers);

        // When another copy already owns the application id, the request is handed to it and this
        // process exits with 0 without building any UI.
        if (seeOffersOnFirstActivate && ForwardSeeOffersToRunningInstance(app))
            return 0;

        // Work posted to the UI dispatcher runs as a GLib idle callback at priority 200. Returning
        // false removes the source, so each posted action runs exactly once.
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(priority: GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            action();
            return false;
        }));
        Composition? composition = null;
        seeOffers.OnActivate += (_, _) =>
        {
            // The action can arrive before the first activate. Remember it so the activate handler
            // opens the offers instead of the initial window.
            if (composition is null) seeOffersOnFirstActivate = true;
            else composition.ShowOffersFromLauncher();
        };
        app.OnActivate += (_, _) =>
        {
            // Activate fires again on later launches. Only the first one builds the Composition;
            // later ones just bring the current window forward.
            if (composition is null)
            {
                composition = new Composition(app);
                // This sits inside the first-activation branch, so the dispose handler is attached
                // only once.
                app.OnShutdown += (_, _) => composition?.Dispose();
                if (seeOffersOnFirstActivate)
                    composition.ShowOffersFromLauncher();
                else
                    composition.ShowInitialWindow(true);
            }
            else
            {
                composition.PresentCurrent();
            }
        };
        return app.RunWithSynchronizationContext(args);
    }

    /// Start-mode launcher clicks can activate the existing process instead of calling Main again
    /// — forward their command line first so See Trial Offers works in pick-up-where-you-left-off,
    /// with-previous, and always-ask modes. Returns false when there is no other instance or registration failed.
    private static bool ForwardSeeOffersToRunningInstance(Application app)
    {
        try
        {
            // Registration failing, or this process being the primary instance, both mean there is
            // nobody to forward to, so normal startup continues.
            if (!app.Register(null) || !app.GetIsRemote())
                return false;
            app.ActivateAction("see-offers", null);
            // Flush so the action message is sent before this process returns from Main and exits.
            app.GetDbusConnection()?.FlushSync(null);
            return true;
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Add("warn", "launcher",
                "Forwarding See Trial Offers to the running SayCopyPaste failed", ex);
            return false;
        }
    }
}
