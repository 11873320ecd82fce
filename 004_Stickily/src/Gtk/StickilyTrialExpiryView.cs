/*
 * Wraps the shared trial-expiry chooser in a vertical Box that fills its parent. See-offers and
 * extend requests reach the view model only when it is not busy, while quit always passes through.
 * Door shape comes from ChooserDoors before the chooser is appended. Each view model property
 * change is posted to the UI dispatcher: a Screens change swaps the chooser's screens, and every
 * change re-copies the busy, extension-available and error state.
 */
using System.ComponentModel;
using TalviDex;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared trial-expiry chooser: see the offers or extend
/// the trial, when an extension is available. The shared chooser
/// binds straight to the view model; the host owns only the
/// call-to-actions.
/// </summary>
internal sealed class StickilyTrialExpiryView : global::Gtk.Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexTrialExpiryChooser _chooser;

    public StickilyTrialExpiryView(StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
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
            Journey = vm.Journey,
            Screens = vm.Screens,
        };
        _chooser.SeeOffersRequested += (_, _) =>
        {
            if (!_vm.IsBusy) _vm.ChooseExpirySeeOffers();
        };
        _chooser.ExtendRequested += (_, _) =>
        {
            if (!_vm.IsBusy) _vm.ExtendTrial();
        };
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        ChooserDoors.ApplyDoorShape(_chooser);
        Append(_chooser);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Seeds busy, extension and error state at construction, before any property change has
        // fired.
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            // Screens are handed over directly, not through ApplyOfferScreens as on the paywall
            // pages.
            if (e.PropertyName == nameof(StickilyFlowViewModel.Screens))
                _chooser.Screens = _vm.Screens;
            RefreshState();
        });
    }

    private void RefreshState()
    {
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.ExtensionAvailable = _vm.ExtensionAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}
