using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Views;

namespace NorlaTo.Tests;

/// <summary>Program.Main as a user starts it (under Xvfb), against the stand-in account server, on a fresh home.</summary>
[Collection(StandInServer.Collection)]
public sealed class StartTests(StandInServer server)
{
    [Fact]
    public void A_fresh_install_starts_on_the_onboarding_welcome()
    {
        var home = Directory.CreateTempSubdirectory("norlato-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(home, ".local", "state"));
        var url = server.BaseUrl.ToString().TrimEnd('/');
        Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", url);
        Environment.SetEnvironmentVariable("NORLATO_ANALYTICS_HOST", url);

        global::Gtk.Module.Initialize();
        Window? first = null;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Looks at the open windows from the GLib loop Main runs; quits through the app once the first one is up.
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            var toplevels = Window.GetToplevels();
            for (uint i = 0; i < toplevels.GetNItems() && first is null; i++)
                if (toplevels.GetObject(i) is Window w and (LoginFirstWindow or ModePickerBar) && w.GetMapped())
                    first = w;
            if (first is null && DateTime.UtcNow < deadline) return true;
            welcomeShown = first is not null && Shows(first, "Welcome to NorlaTo");
            NorlaToApp.Instance?.Quit();
            return false;
        });

        var code = Program.Main([]);

        Assert.Equal(0, code);
        Assert.IsType<LoginFirstWindow>(first);
        Assert.True(welcomeShown);
    }

    private bool welcomeShown;

    /// <summary>Whether a label with the text is shown (itself and all its ancestors visible).</summary>
    internal static bool Shows(Widget root, string text)
    {
        if (!root.Visible) return false;
        if (root is Label l && l.GetText() == text) return true;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Shows(child, text)) return true;
        return false;
    }
}
