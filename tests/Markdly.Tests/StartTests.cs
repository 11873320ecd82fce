using Gtk;

namespace Markdly.Tests;

/// <summary>Program.Main as a user starts it with a file (under Xvfb), against the stand-in account server: the
/// first start goes welcome → sign-in (browser stand-in) → guided first run, then the editor opens the file;
/// an edit saved through the More menu's save action is what the file then holds.</summary>
[Collection("app")]
public sealed class StartTests(StandInServer server)
{
    [Fact]
    public async Task The_window_comes_up_with_the_file_open_and_saves_an_edit()
    {
        // Only the test may make an account paid; without it the stand-in keeps Markdly behind its paywall.
        await server.SetPaidAsync("tester@lanvabex.test");
        var file = Path.Combine(server.Home, "made-up.md");
        const string text = "# Made up\n\nSome **bold** words.\n", edited = "# Made up\n\nSaved words.\n";
        File.WriteAllText(file, text);

        global::Gtk.Module.Initialize();
        var pressed = new HashSet<Widget>();
        var deadline = DateTime.UtcNow.AddSeconds(120);
        // Looks at the window from the GLib loop Main runs, pressing what a user would press on the way in.
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 250, () =>
        {
            var window = MainWindow();
            if (window is not null && !documentShown)
            {
                documentShown = Shows(window, "made-up.md") && ShowsText(window, text);
                if (documentShown)
                {
                    Mapped(window).OfType<TextView>().First(t => t.GetBuffer().Text == text).GetBuffer().SetText(edited, -1);
                    ((Widget)window).ActivateAction("more.save", null);
                }
                foreach (var label in new[] { "Get started", "Continue with Email", "Skip" })
                    if (!documentShown && FindButton(window, label) is { } button && pressed.Add(button))
                        button.Activate();
            }
            if ((!documentShown || File.ReadAllText(file) != edited) && DateTime.UtcNow < deadline) return true;
            Gio.Application.GetDefault()?.Quit();
            return false;
        });

        var code = Program.Main([file]);

        Assert.Equal(0, code);
        Assert.True(documentShown);
        Assert.Equal(edited, File.ReadAllText(file));
    }

    [Fact]
    public void A_settings_file_that_does_not_read_is_left_as_it_is()
    {
        var path = Utilities.AppPaths.SettingsFile;
        Assert.StartsWith(server.Home, path);
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        const string cut = "{\"RecentFiles\":[{\"Path\":\"/home/ada/notes.md\"";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, cut);
        try
        {
            Models.AppSettings.Load();
            Assert.Equal(cut, File.ReadAllText(path));
        }
        finally
        {
            if (before is null) File.Delete(path); else File.WriteAllText(path, before);
        }
    }

    private bool documentShown;

    private static Views.MainWindow? MainWindow()
    {
        var toplevels = Window.GetToplevels();
        for (uint i = 0; i < toplevels.GetNItems(); i++)
            if (toplevels.GetObject(i) is Views.MainWindow w && w.GetMapped())
                return w;
        return null;
    }

    private static IEnumerable<Widget> Mapped(Widget root)
    {
        if (!root.GetMapped()) yield break;
        yield return root;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            foreach (var w in Mapped(child))
                yield return w;
    }

    private static bool Shows(Widget root, string label) => Mapped(root).Any(w => w is Label l && l.GetText() == label);

    private static bool ShowsText(Widget root, string text) => Mapped(root).Any(w => w is TextView t && t.GetBuffer().Text == text);

    private static Button? FindButton(Widget root, string label)
        => Mapped(root).OfType<Button>().FirstOrDefault(b => b.GetLabel() == label || Shows(b, label));
}
