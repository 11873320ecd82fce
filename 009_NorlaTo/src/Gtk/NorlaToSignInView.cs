using System.ComponentModel;
using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared branded sign-in screen. Provider taps, cancel, retry and "continue to plans"
/// go to the view model, which runs the browser sign-in; its busy, offline and error state is
/// mirrored back onto the screen.
/// </summary>
internal sealed class NorlaToSignInView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexSignInScreen _screen;

    public NorlaToSignInView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _screen = new LanvabexSignInScreen(LanvabexProviderButtonStyle.Light(vm.AppTheme.Accent))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ValueLine = vm.ValueLine,
            AppIcon = NorlaToUi.LoadAppIcon(),
            PrivacyUri = NorlaToUi.PrivacyUri,
            TermsUri = NorlaToUi.TermsUri,
            BusyText = "Finish signing in using your browser.",
        };
        _screen.ProviderTapped += (_, hint) => { if (!_vm.IsBusy) _ = _vm.SignInAsync(hint); };
        _screen.RetryRequested += (_, _) => _ = _vm.ProbeConnectivityAsync();
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        Append(_screen);

        _vm.PropertyChanged += OnVmPropertyChanged;
        Refresh();
        _ = _vm.ProbeConnectivityAsync();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(Refresh);

    private void Refresh()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.IsOffline = _vm.IsOffline;
        _screen.ErrorMessage = _vm.SignInError;
        _screen.SignedInEmail = _vm.SignedInEmail;
    }
}
