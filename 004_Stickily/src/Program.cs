using System;
using Stickily.Gtk;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily;

/// <summary>
/// Entry point. Directory guard first — before the GTK application and
/// before anything reads per-user settings or state.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        StartupDirectoryGuard.Apply();
        CrashHandler.Install();
        VelopackUpdateProvider.HandleStartup(args);

        var app = global::Gtk.Application.New("dev.lanvabex.stickily", global::Gio.ApplicationFlags.DefaultFlags);
        // Same idle-driven dispatcher the GLib main thread drains.
        TalviDex.UiDispatcher.Initialize(action =>
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));

        // Kept outside the handler so every later activation reuses the one shell instead of
        // building a second.
        StickilyApp? shell = null;
        app.OnActivate += (_, _) =>
        {
            // OnActivate can fire again after startup; from then on it only brings the current
            // window forward.
            if (shell is not null)
            {
                shell.PresentCurrent();
                return;
            }
            shell = new StickilyApp(app);
            shell.Start();
        };
        return app.RunWithSynchronizationContext(null);
    }
}
