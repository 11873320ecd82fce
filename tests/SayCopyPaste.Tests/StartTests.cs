using Gtk;

namespace SayCopyPaste.Tests;

[Collection("saycopypaste")]
public sealed class StartTests
{
    /// <summary>Program.Main as a user starts it: with no entitled account the launch routes to the onboarding
    /// (welcome / sign-in / offers) window instead of landing silently in the tray; its welcome's Get started moves
    /// on even though no Secret Service can keep the first-run mark.</summary>
    [Fact]
    public void Program_main_opens_the_onboarding_window()
    {
        global::Gtk.Module.Initialize();
        Window? first = null;
        bool welcomed = false, movedOn = false;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            first ??= FirstShownWindow();
            if (first is not null && Find<Button>(first, b => b.GetLabel() == "Get started" && b.GetMapped()) is { } getStarted)
            {
                if (!welcomed) getStarted.Activate();
                welcomed = true;
            }
            else movedOn = welcomed;
            if (!movedOn && DateTime.UtcNow < deadline) return true;
            Gio.Application.GetDefault()?.Quit();
            return false;
        });

        Assert.Equal(0, Program.Main([]));

        Assert.IsType<LoginFirstWindow>(first);
        Assert.True(movedOn);
    }

    private static T? Find<T>(Widget root, Func<T, bool> match) where T : Widget
    {
        if (root is T hit && match(hit)) return hit;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Find(child, match) is { } found) return found;
        return null;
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
