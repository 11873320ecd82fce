using TalviDex;
using Gdk;
using Gtk;
using Window = Gtk.Window;

namespace Diskaroo.Gtk;

/// <summary>
/// Modal prompt shown when a newer version was staged. Lets the user defer or
/// install; Install restarts the app to finish.
/// </summary>
internal static class UpdateAvailableDialog
{
    // Gdk.Key.Escape == 65307.
    private const uint GdkKeyEscape = 65307;

    /// <summary>
    /// Presents the prompt over <paramref name="parent"/>. <paramref name="onInstall"/>
    /// runs once when the user chooses Install; <paramref name="onLater"/> runs once
    /// when they choose Later or press Escape.
    /// </summary>
    public static void Present(Window? parent, string version, Action onInstall, Action? onLater = null)
    {
        var win = Window.New();
        win.Title = "Diskaroo";
        win.SetModal(true);
        win.SetResizable(false);
        win.AddCssClass("diskaroo-root");
        if (parent is not null) win.SetTransientFor(parent);
        // A height of -1 lets the window take its natural height.
        win.SetDefaultSize(420, -1);

        var root = GtkUi.Box(Orientation.Vertical, 10);
        root.MarginStart = 24;
        root.MarginEnd = 24;
        root.MarginTop = 20;
        root.MarginBottom = 20;

        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText("An update is available");
        root.Append(title);

        var body = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0,
            MaxWidthChars = 46,
        };
        body.AddCssClass("muted");
        body.SetText("Diskaroo " + version + " is ready to install." +
                     " Install it now? Diskaroo will restart to finish.");
        root.Append(body);

        // Right-aligned buttons: "Later" then "Install".
        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.MarginTop = 8;

        // Shared by Later, Install and Escape, so at most one callback ever runs. Closing the
        // window by other means runs neither callback.
        bool chosen = false;

        var later = Button.NewWithLabel("Later");
        later.AddCssClass("cta-ghost");
        later.OnClicked += (_, _) =>
        {
            if (chosen) return;
            chosen = true;
            // The window closes before the callback runs.
            win.Close();
            onLater?.Invoke();
        };
        buttons.Append(later);

        var install = Button.NewWithLabel("Install");
        install.AddCssClass("cta-loud");
        install.OnClicked += (_, _) =>
        {
            if (chosen) return;
            chosen = true;
            win.Close();
            onInstall();
        };
        buttons.Append(install);

        root.Append(buttons);

        win.SetChild(root);

        // Escape dismisses as "Later".
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval == GdkKeyEscape)
            {
                if (!chosen)
                {
                    chosen = true;
                    win.Close();
                    onLater?.Invoke();
                }
                // Escape is reported as handled even after a choice was already made.
                return true;
            }
            return false;
        };
        win.AddController(keys);

        // Install is the default widget, so Enter chooses Install.
        win.SetDefaultWidget(install);
        win.Present();
    }
}
