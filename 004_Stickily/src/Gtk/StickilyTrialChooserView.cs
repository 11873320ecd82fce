/*
 * Wraps the shared trial chooser widget for the flow. It seeds the chooser from the view model,
 * routes each chooser request to a view-model command, and gives the chooser's loud and ghost
 * buttons the door style. View-model changes are posted to the UI loop. There, Screens is
 * reassigned only when that property changed, and busy, email, try-now and error state are
 * refreshed on every change.
 */
using TalviDex;
using Gtk;
using Stickily.Utilities;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// One trial chooser (slice 202, mac parity with
/// <c>StickilyTrialChooserCard</c>): shared <see cref="LanvabexTrialChooser"/>,
/// theme-tokened (standard §6.3), door wiring from the view model, loud
/// "Try free" appears once the no-card trial is available. Quit unwinds like
/// every Sticki.ly screen.
/// </summary>
internal sealed class StickilyTrialChooserView : Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexTrialChooser _chooser;

    public StickilyTrialChooserView(StickilyFlowViewModel vm)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new LanvabexTrialChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            AppIcon = StickilyUi.LoadAppIcon(),
            ShowQuit = true,
            Journey = vm.Journey,
            Screens = vm.Screens
        };
        // See-offers and try-now clicks are dropped while the view model is busy, so a click
        // during a running operation does nothing.
        _chooser.SeeOffersRequested += (_, _) =>
        {
            if (!_vm.IsBusy)
            {
                _vm.ChooseSeeOffers();
            }
        };
        _chooser.TryNowRequested += (_, _) =>
        {
            if (!_vm.IsBusy)
            {
                _vm.StartNoCardTrial();
            }
        };
        // Both account actions go to the same SignOut command.
        _chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _chooser.SignOutRequested += (_, _) => _vm.SignOut();
        _chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        _chooser.TermsRequested += (_, _) => ShellActions.TryOpenUrl("https://vendor.example/terms/stickily", "Sticki.ly terms");
        _chooser.PrivacyRequested += (_, _) => ShellActions.TryOpenUrl("https://vendor.example/privacy/stickily", "Sticki.ly privacy");
        // Runs once, after the chooser is configured, so only buttons it holds at this point get
        // the door class.
        ChooserDoors.ApplyDoorShape(_chooser);

        Append(_chooser);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The posted work reads the view model's values when it runs, not when the event fired, so
        // several quick changes end in the latest state.
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(StickilyFlowViewModel.Screens))
            {
                _chooser.Screens = _vm.Screens;
            }

            RefreshState();
        });
    }

    /// <summary>
    /// Pushes all four state values on every call, whichever property actually changed.
    /// </summary>
    private void RefreshState()
    {
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.SignedInEmail = _vm.SignedInEmail;
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}
