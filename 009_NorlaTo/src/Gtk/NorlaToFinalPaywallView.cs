using System.ComponentModel;
using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared final paywall, shown when the trial and its extension are spent: the final
/// plan cards, restore purchases, sign out and quit. No way past it without a purchase.
/// </summary>
internal sealed class NorlaToFinalPaywallView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexFinalPaywall _wall;

    public NorlaToFinalPaywallView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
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
        };
        _wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _wall.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        _wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _wall.SignOutRequested += (_, _) => _vm.SignOut();
        _wall.QuitRequested += (_, _) => _vm.Quit();
        Append(_wall);

        _vm.PropertyChanged += OnVmPropertyChanged;
        Refresh();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName is nameof(LoginFirstViewModel.Screens) or nameof(LoginFirstViewModel.Cards))
            _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
        Refresh();
    });

    private void Refresh()
    {
        _wall.IsBusy = _vm.IsBusy;
        _wall.BusySlot = _vm.BusySlot;
        _wall.StatusMessage = _vm.StatusMessage;
        _wall.Activating = _vm.IsActivating;
    }
}
