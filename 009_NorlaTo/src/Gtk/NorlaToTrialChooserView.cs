using System.ComponentModel;
using TalviDex;
using NorlaTo.Services;
using NorlaTo.ViewModels;

namespace NorlaTo.Gtk;

/// <summary>
/// Hosts the shared trial chooser: try now without a card, or see the plans. Every choice goes
/// to the view model, which holds the trial and purchase rules.
/// </summary>
internal sealed class NorlaToTrialChooserView : global::Gtk.Box
{
    private readonly LoginFirstViewModel _vm;
    private readonly LanvabexTrialChooser _chooser;

    public NorlaToTrialChooserView(LoginFirstViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new LanvabexTrialChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            AppIcon = NorlaToUi.LoadAppIcon(),
            ShowQuit = true,
            Screens = vm.Screens,
        };
        _chooser.SeeOffersRequested += (_, _) => { if (!_vm.IsBusy) _vm.ChooseSeeOffers(); };
        _chooser.TryNowRequested += (_, _) => { if (!_vm.IsBusy) _vm.StartNoCardTrial(); };
        _chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _chooser.SignOutRequested += (_, _) => _vm.SignOut();
        _chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        _chooser.TermsRequested += (_, _) => FileService.OpenInDefaultApp(NorlaToUi.TermsUri);
        _chooser.PrivacyRequested += (_, _) => FileService.OpenInDefaultApp(NorlaToUi.PrivacyUri);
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
        _chooser.SignedInEmail = _vm.SignedInEmail;
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.ErrorMessage = _vm.ChooserError ?? _vm.StatusMessage;
    }
}
