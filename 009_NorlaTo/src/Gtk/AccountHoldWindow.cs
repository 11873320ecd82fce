using Gtk;

namespace NorlaTo.Gtk;

/// <summary>
/// The hold shown while the account services are still coming up at launch: one window with the
/// <see cref="HoldPanel"/> (spinner, Try again, Quit), no sign-in. The app closes it once services
/// land; closing it by hand counts as quitting.
/// </summary>
internal sealed class AccountHoldWindow : ApplicationWindow
{
    public AccountHoldWindow(global::Gtk.Application app, Action retry, Action quit)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        Application = app;
        Title = "NorlaTo";
        SetDefaultSize(480, 360);
        AddCssClass("norlato-root");

        var panel = new HoldPanel(onRetry: retry, onQuit: quit, onSignIn: null);
        SetChild(panel.Root);

        OnCloseRequest += (_, _) =>
        {
            // The app's own Close after services land is not a quit.
            if (!_closedByApp) quit();
            return false;
        };
    }

    private bool _closedByApp;

    /// <summary>Closes the hold without quitting: services are up.</summary>
    public new void Close()
    {
        _closedByApp = true;
        base.Close();
    }
}
