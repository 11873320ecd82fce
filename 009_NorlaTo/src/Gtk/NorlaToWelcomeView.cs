using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared <see cref="LanvabexWelcomeScreen"/> as the flow's welcome page; Get started
/// completes Welcome.
/// </summary>
internal sealed class NorlaToWelcomeView : global::Gtk.Box
{
    public NorlaToWelcomeView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var screen = new LanvabexWelcomeScreen(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = NorlaToUi.LoadAppIcon(),
            PrivacyUri = NorlaToUi.PrivacyUri,
            TermsUri = NorlaToUi.TermsUri,
        };
        screen.GetStartedRequested += (_, _) => vm.CompleteWelcome();
        Append(screen);
    }
}
