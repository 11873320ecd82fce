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
