using System.ComponentModel;
using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared trial-expiry chooser: see the plans, or extend the trial once when the
/// account still has its extension.
/// </summary>
internal sealed class NorlaToTrialExpiryView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexTrialExpiryChooser _chooser;

    public NorlaToTrialExpiryView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new LanvabexTrialExpiryChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Screens = vm.Screens,
        };
        _chooser.SeeOffersRequested += (_, _) => { if (!_vm.IsBusy) _vm.ChooseExpirySeeOffers(); };
        _chooser.ExtendRequested += (_, _) => { if (!_vm.IsBusy) _vm.ExtendTrial(); };
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        Append(_chooser);

        _vm.PropertyChanged += OnVmPropertyChanged;
        Refresh();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(LoginFirstViewModel.Screens)) _chooser.Screens = _vm.Screens;
        Refresh();
    });

    private void Refresh()
    {
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.ExtensionAvailable = _vm.ExtensionAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}
