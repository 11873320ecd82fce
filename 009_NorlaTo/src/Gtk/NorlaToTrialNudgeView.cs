using System.ComponentModel;
using TalviDex;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared mid-trial nudge: the nudge plan cards with the time left, or keep trying
/// for free.
/// </summary>
internal sealed class NorlaToTrialNudgeView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexTrialNudge _nudge;

    public NorlaToTrialNudgeView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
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
        };
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        _nudge.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();
        Append(_nudge);

        _vm.PropertyChanged += OnVmPropertyChanged;
        Refresh();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName is nameof(LoginFirstViewModel.Screens) or nameof(LoginFirstViewModel.Cards))
            _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
        Refresh();
    });

    private void Refresh()
    {
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        _nudge.Remaining = _vm.TrialRemaining;
    }
}
