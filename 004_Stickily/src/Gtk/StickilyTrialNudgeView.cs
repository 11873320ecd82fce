using System.ComponentModel;
using TalviDex;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared in-trial nudge. A tap on one of its offer cards
/// continues straight to that tier's purchase. The nudge binds
/// straight to the view model; the host owns only the call-to-actions
/// and the remaining-time copy.
/// </summary>
internal sealed class StickilyTrialNudgeView : global::Gtk.Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexTrialNudge _nudge;

    public StickilyTrialNudgeView(StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _nudge = new LanvabexTrialNudge(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
        };
        // The nudge shows the Nudge card set. A tap purchases straight from it.
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        _nudge.SlotPurchaseRequested += (_, e) =>
        {
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        // Keep-trying has no busy guard; it leaves the purchase path rather than starting one.
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();
        Append(_nudge);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(StickilyFlowViewModel.Screens))
                _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
            RefreshState();
        });
    }

    private void RefreshState()
    {
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        // Remaining time and trial age are pushed on every property change, so the copy follows
        // the view model's clock.
        _nudge.Remaining = _vm.TrialRemaining;
        _nudge.TrialAge = _vm.TrialAge;
    }
}
