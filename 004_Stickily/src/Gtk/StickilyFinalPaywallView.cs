/*
 * Wraps the shared final paywall widget in a vertical Box that fills its parent. It seeds the
 * widget from the view model and sends the widget's purchase, sync, sign-out and quit requests
 * back to the view model. Each later view model property change is posted to the UI dispatcher.
 * There, offer screens are re-applied only when Screens changed, and the busy, slot, status and
 * activating state is then copied across.
 */
using System.ComponentModel;
using TalviDex;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared terminal paywall — the page an expired trial hits
/// with no extension left to offer. The shared paywall binds straight
/// to the view model; the host owns only the purchase call-to-actions.
/// </summary>
internal sealed class StickilyFinalPaywallView : global::Gtk.Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexFinalPaywall _wall;

    public StickilyFinalPaywallView(StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _wall = new LanvabexFinalPaywall(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
        };
        _wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _wall.SlotPurchaseRequested += (_, e) =>
        {
            // A purchase tap is dropped while the view model reports busy, so repeated taps during
            // a purchase start nothing new.
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        _wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _wall.SignOutRequested += (_, _) => _vm.SignOut();
        _wall.QuitRequested += (_, _) => _vm.Quit();
        Append(_wall);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Seeds the widget with the state current at construction; later changes arrive only
        // through OnVmPropertyChanged.
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The whole update runs as one posted action on the UI dispatcher rather than inside the
        // event handler.
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(StickilyFlowViewModel.Screens))
                _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
            RefreshState();
        });
    }

    private void RefreshState()
    {
        _wall.IsBusy = _vm.IsBusy;
        _wall.BusySlot = _vm.BusySlot;
        _wall.StatusMessage = _vm.StatusMessage;
        _wall.Activating = _vm.IsActivating;
    }
}
