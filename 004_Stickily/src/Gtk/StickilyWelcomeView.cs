using TalviDex;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared <see cref="LanvabexWelcomeScreen"/> for the
/// Stickily Linux shell, and nothing else. That widget is the whole
/// welcome page of every journey, so this host is a fill-the-window
/// place for it: a plain Box, with the journey's theme pushed into
/// the screen.
/// </summary>
internal sealed class StickilyWelcomeView : global::Gtk.Box
{
    /// <summary>
    /// Build the Welcome screen against its host view model and
    /// theme. GetStarted completes Welcome.
    /// </summary>
    public StickilyWelcomeView(StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        // The view model is not kept in a field. Only the GetStarted handler holds it, because
        // nothing here refreshes later.
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var screen = new LanvabexWelcomeScreen(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = StickilyUi.LoadAppIcon(),
            PrivacyUri = "https://docs.example/privacy/stickily",
            TermsUri = "https://docs.example/terms/stickily",
            Journey = vm.Journey,
        };
        // Welcome has no busy or offline state, so no PropertyChanged subscription is needed.
        screen.GetStartedRequested += (_, _) => vm.CompleteWelcome();
        Append(screen);
    }
}
