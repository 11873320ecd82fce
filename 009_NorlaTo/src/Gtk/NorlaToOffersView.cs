using System.ComponentModel;
using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared offers page: the plan cards, back, restore purchases, sign out and quit.
/// A picked card starts the purchase in the view model; its busy slot, status line and
/// "activating" state come back onto the page.
/// </summary>
internal sealed class NorlaToOffersView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexOffersPage _page;

    public NorlaToOffersView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _page = new LanvabexOffersPage(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
        };
        _page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        _page.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        _page.BackRequested += (_, _) => _vm.OffersBack();
        _page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _page.SignOutRequested += (_, _) => _vm.SignOut();
        _page.QuitRequested += (_, _) => _vm.Quit();
        Append(_page);

        _vm.PropertyChanged += OnVmPropertyChanged;
        Refresh();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName is nameof(LoginFirstViewModel.Screens) or nameof(LoginFirstViewModel.Cards))
            _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
        Refresh();
    });

    private void Refresh()
    {
        _page.IsBusy = _vm.IsBusy;
        _page.BusySlot = _vm.BusySlot;
        _page.StatusMessage = _vm.StatusMessage;
        _page.Activating = _vm.IsActivating;
        _page.Origin = _vm.OffersOrigin;
    }
}
