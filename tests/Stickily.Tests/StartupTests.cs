using Gtk;
using Stickily.Gtk;

namespace Stickily.Tests;

[Collection("stickily")]
public sealed class StartupTests
{
    /// <summary>Program.Main as a user starts it: a new install against the unpaid stand-in lands on the access
    /// gate, whose first window is the flow window's welcome step.</summary>
    [Fact]
    public void Program_main_opens_the_welcome_flow_as_its_first_window()
    {
        global::Gtk.Module.Initialize();
        Window? first = null;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            first = FirstShownWindow();
            if ((first is null || !Shows(first, "Welcome to Sticki.ly")) && DateTime.UtcNow < deadline) return true;
            Gio.Application.GetDefault()?.Quit();
            return false;
        });

        Assert.Equal(0, Program.Main([]));

        Assert.IsType<StickilyFlowWindow>(first);
        Assert.True(Shows(first!, "Welcome to Sticki.ly"));
    }

    /// <summary>A flow lands an unentitled user, so StickilyApp opens a new gate flow; the landed flow window then
    /// closes. The gate stays the one flow window and the app keeps running.</summary>
    [Fact]
    public void Closing_the_landed_flow_after_the_gate_reopened_keeps_the_gate()
    {
        global::Gtk.Module.Initialize();
        Stickily.Services.VelopackUpdateProvider.HandleStartup([]);
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var app = global::Gtk.Application.New("dev.lanvabex.stickily.tests.gate", Gio.ApplicationFlags.NonUnique);
        StickilyApp? shell = null;
        app.OnActivate += (_, _) => { shell = new StickilyApp(app); shell.Start(); };
        StickilyFlowWindow? landed = null;
        var flows = -1;
        var pending = true;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var source = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            if (landed is null)
            {
                landed = FirstShownWindow() as StickilyFlowWindow;
                if (landed is null && DateTime.UtcNow < deadline) return true;
                if (landed is null) { pending = false; app.Quit(); return false; }
                shell!.LandInApp();
                landed.Close();
                return true;
            }
            // A relaunch brings the open gate forward rather than opening another.
            shell!.PresentCurrent();
            flows = ShownFlowWindows();
            pending = false;
            app.Quit();
            return false;
        });

        app.RunWithSynchronizationContext(null);
        if (pending) GLib.Functions.SourceRemove(source);
        for (var window = FirstShownWindow(); window is not null; window = FirstShownWindow()) window.Destroy();
        // Unset, so that the next start's Gio.Application.GetDefault() is its own application.
        Gio.Internal.Application.SetDefault(IntPtr.Zero);
        var settings = Stickily.Models.AppSettings.Load();
        settings.HasCompletedOnboarding = false;
        settings.Save();

        Assert.NotNull(landed);
        Assert.Equal(1, flows);
    }

    private static int ShownFlowWindows()
    {
        var toplevels = Window.GetToplevels();
        var count = 0;
        for (uint i = 0; i < toplevels.GetNItems(); i++)
            if (toplevels.GetObject(i) is StickilyFlowWindow { Visible: true }) count++;
        return count;
    }

    private static Window? FirstShownWindow()
    {
        var toplevels = Window.GetToplevels();
        for (uint i = 0; i < toplevels.GetNItems(); i++)
            if (toplevels.GetObject(i) is Window { Visible: true } window && window.GetMapped())
                return window;
        return null;
    }

    private static bool Shows(Widget root, string text)
    {
        if (!root.Visible) return false;
        if (root is Label label && label.GetText() == text) return true;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Shows(child, text)) return true;
        return false;
    }
}
