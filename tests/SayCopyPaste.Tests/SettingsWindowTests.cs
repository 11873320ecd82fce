using Gtk;

namespace SayCopyPaste.Tests;

/// <summary>
/// Every test in this collection shares the "saycopypaste" collection, so none of them runs in
/// parallel with another.
/// </summary>
[Collection("saycopypaste")]
public sealed class SettingsWindowTests
{
    /// <summary>The composition's settings window (what the flow lands on and the tray's Settings opens) builds on
    /// this GTK and shows its five tabs.</summary>
    [Fact]
    public void The_composition_presents_the_settings_window_with_its_tabs()
    {
        global::Gtk.Module.Initialize();
        // The idle callback returns false, which removes the idle source, so each dispatched
        // action runs once on the GTK main loop.
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var app = global::Gtk.Application.New("dev.lanvabex.saycopypaste.tests", Gio.ApplicationFlags.NonUnique);
        Window? shown = null;
        Exception? error = null;
        app.OnActivate += (_, _) =>
        {
            var composition = new Composition(app);
            app.OnShutdown += (_, _) => composition.Dispose();
            // The exception is held and asserted only after the main loop returns.
            try { composition.ShowWindow(); }
            catch (Exception ex) { error = ex; }
            // The last visible toplevel wins; the type check below then requires that window to be
            // the main window.
            var toplevels = Window.GetToplevels();
            for (uint i = 0; i < toplevels.GetNItems(); i++)
                if (toplevels.GetObject(i) is Window { Visible: true } window) shown = window;
            // Quitting from inside activate ends RunWithSynchronizationContext, so the assertions
            // run after the loop.
            composition.Quit();
        };

        app.RunWithSynchronizationContext([]);

        Assert.Null(error);
        Assert.IsType<Views.MainWindow>(shown);
        foreach (var tab in new[] { "General", "Vocabulary", "History", "Account", "About" })
            Assert.True(Shows(shown!, tab), tab);
    }

    /// <summary>
    /// Depth-first search for a label whose text equals the tab name exactly.
    /// </summary>
    private static bool Shows(Widget root, string text)
    {
        if (root is Label label && label.GetText() == text) return true;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Shows(child, text)) return true;
        return false;
    }
}
