using System.ComponentModel;
using TalviDex;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared Lanvabex offers-and-quote page on the offers
/// gate. It is the purchase surface — selecting a card begins
/// immediately, and one page serves every journey: <see
/// cref="StickilyFlowViewModel.Journey"/> drives which door shows.
/// The offer screens are re-applied whenever the view model
/// publishes new ones.
/// </summary>
internal sealed class StickilyOffersView : global::Gtk.Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexOffersPage _page;

    /// <summary>
    /// The page and its handlers are wired once here. Later changes arrive only through
    /// PropertyChanged, so every value the page shows must be pushed again in RefreshState.
    /// </summary>
    public StickilyOffersView(StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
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
            Journey = vm.Journey,
        };
        // The offers page gets the Offers card set. The final paywall and nudge pass their own
        // sets from the same Screens.
        _page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        _page.SlotPurchaseRequested += (_, e) =>
        {
            // Taps while the view model is busy are dropped, so a second card cannot start a
            // purchase on top of one in progress.
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        _page.BackRequested += (_, _) => _vm.OffersBack();
        _page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _page.SignOutRequested += (_, _) => _vm.SignOut();
        _page.QuitRequested += (_, _) => _vm.Quit();
        Append(_page);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Sync once at construction so the page is correct before the first property change
        // arrives.
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Widget updates are posted through the dispatcher rather than run on whatever thread
        // raised the event.
        UiDispatcher.Post(() =>
        {
            // Screens are rebuilt only when Screens itself changes. Cheaper state is refreshed on
            // every change.
            if (e.PropertyName == nameof(StickilyFlowViewModel.Screens))
                _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
            RefreshState();
        });
    }

    /// <summary>
    /// Copies every view-model field the page mirrors. A new mirrored field must be added here or
    /// it goes stale.
    /// </summary>
    private void RefreshState()
    {
        _page.IsBusy = _vm.IsBusy;
        _page.BusySlot = _vm.BusySlot;
        _page.StatusMessage = _vm.StatusMessage;
        _page.Activating = _vm.IsActivating;
        _page.Origin = _vm.OffersOrigin;
    }
}
