/*
 * Hosts an offer panel in a vertical box and connects it to a login view model. Purchase and sync
 * requests from the panel go to the view model, and sign-out is raised again to this view's
 * listeners. Any view model property change posts a refresh that copies busy, slot, status and
 * activation state onto the panel.
 */
using System.ComponentModel;
using TalviDex;
using Gtk;
using NorlaTo.ViewModels;
using Orientation = Gtk.Orientation;

namespace NorlaTo.Gtk;

internal sealed class NorlaToOfferView : Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexOfferView _offer;

    public event Action? SignOutRequested;

    public NorlaToOfferView(LoginFirstViewModel vm)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _offer = new LanvabexOfferView(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            Slots = vm.OfferSlots,
            Headline = vm.PayHeadline,
            Subhead = vm.PaySubhead,
        };
        _offer.SlotPurchaseRequested += (_, e) =>
        {
            // Clicks while the view model is busy are dropped, so a second purchase can't start
            // mid-purchase.
            if (!_vm.IsBusy)
                _vm.RequestPurchase(e.Copy);
        };
        _offer.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _offer.SignOutRequested += (_, _) => SignOutRequested?.Invoke();
        Append(_offer);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Syncs the panel once now, since no property change has arrived yet.
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every property name triggers the same full refresh, posted through the dispatcher rather
        // than run inline.
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        _offer.IsBusy = _vm.IsBusy;
        _offer.BusySlot = _vm.BusySlot;
        _offer.StatusMessage = _vm.StatusMessage;
        _offer.Activating = _vm.IsActivating;
    }
}
