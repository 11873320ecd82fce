using TalviDex;
using Gtk;
using Orientation = Gtk.Orientation;

namespace NorlaTo.Gtk;

// The window that asks before an update installs and restarts the app. It shows the version now and
// the one waiting, and offers two calls: "Install and Restart" closes the window and runs the install
// callback, or "Later" just closes the window.
sealed class UpdateConfirmWindow : ApplicationWindow
{
    /// <summary>
    /// Asks before an update installs. Modal, so the rest of the app waits until the user picks
    /// Install or Later.
    /// </summary>
    public UpdateConfirmWindow(global::Gtk.Application gtkApp, string currentVersion, string newVersion, Action onInstall)
    {
        Application = gtkApp;
        Title = "Update available";
        Modal = true;
        // Width 400; the height of 0 leaves the window to size itself to its content.
        SetDefaultSize(400, 0);
        AddCssClass("norlato-root");

        Box panel = GtkUi.Box(Orientation.Vertical, 12);
        panel.MarginStart = 20;
        panel.MarginEnd = 20;
        panel.MarginTop = 20;
        panel.MarginBottom = 20;

        Label heading = new() { Halign = Align.Start };
        heading.AddCssClass("h1");
        heading.SetText("Update available");
        panel.Append(heading);

        Label intro = new()
        {
            Wrap = true, MaxWidthChars = 44, Xalign = 0.0f, Halign = Align.Start,
        };
        intro.AddCssClass("muted");
        intro.SetText($"Version {newVersion} is ready to install. NorlaTo will restart to finish. You're on {currentVersion}.");
        panel.Append(intro);

        Box buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.MarginTop = 8;

        Button later = Button.NewWithLabel("Later");
        later.AddCssClass("cta-secondary");
        later.OnClicked += (_, _) => Close();
        buttons.Append(later);

        Button install = Button.NewWithLabel("Install and Restart");
        install.AddCssClass("cta-primary");
        install.OnClicked += (_, _) =>
        {
            // Close comes before the callback, so this window is already closed when the install,
            // which restarts the app, begins.
            Close();
            onInstall();
        };
        buttons.Append(install);

        panel.Append(buttons);
        SetChild(panel);
    }
}
