using Gtk;

namespace SayCopyPaste.Tests;

[Collection("saycopypaste")]
public sealed class StartTests
{
    /// <summary>Program.Main as a user starts it: with no entitled account the launch routes to the onboarding
    /// (welcome / sign-in / offers) window instead of landing silently in the tray.</summary>
    [Fact]
    public void Program_main_opens_the_onboarding_window()
    {
        global::Gtk.Module.Initialize();
        Window? first = null;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            first = FirstShownWindow();
            if (first is null && DateTime.UtcNow < deadline) return true;
            Gio.Application.GetDefault()?.Quit();
            return false;
        });

        Assert.Equal(0, Program.Main([]));

        Assert.IsType<LoginFirstWindow>(first);
    }

    private static Window? FirstShownWindow()
    {
        var toplevels = Window.GetToplevels();
        for (uint i = 0; i < toplevels.GetNItems(); i++)
            if (toplevels.GetObject(i) is Window { Visible: true } window && window.GetMapped())
                return window;
        return null;
    }
}
