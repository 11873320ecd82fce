using Diskaroo.ViewModels;
using Gtk;
using TalviDex;

namespace Diskaroo.Tests;

/// <summary>The app's own composition as Program.Main joins it: the shell view model, the GTK main window on a
/// GApplication, the UI dispatcher on the GLib loop, against the stand-in account server.</summary>
[Collection("app")]
public sealed class StartTests(StandInServer server)
{
    [Fact]
    public void A_fresh_install_opens_on_the_welcome_screen()
    {
        server.UseFreshHome();
        UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var app = global::Gtk.Application.New("dev.lanvabex.diskaroo", Gio.ApplicationFlags.NonUnique);
        MainWindowViewModel? vm = null;
        var welcomeShown = false;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        app.OnActivate += (_, _) =>
        {
            vm = new MainWindowViewModel();
            var shell = new Diskaroo.Gtk.MainWindow(app, vm);
            shell.Present();
            _ = vm.InitializeAsync();
            GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 100, () =>
            {
                welcomeShown = vm.Screen == ShellScreen.Welcome && Shows(shell, "Welcome to Diskaroo");
                if (!welcomeShown && DateTime.UtcNow < deadline) return true;
                shell.Destroy();
                app.Quit();
                return false;
            });
        };
        app.RunWithSynchronizationContext(null);

        Assert.NotNull(vm);
        Assert.Equal(ShellScreen.Welcome, vm.Screen);
        Assert.True(welcomeShown);
    }

    /// <summary>Whether a label with the text is shown (itself and all its ancestors visible).</summary>
    private static bool Shows(Widget root, string text)
    {
        if (!root.Visible) return false;
        if (root is Label l && l.GetText() == text) return true;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Shows(child, text)) return true;
        return false;
    }
}
