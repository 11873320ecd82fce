/*
 * Hosts LanvabexSignInScreen for the sign-in step and relays it to SignInViewModel. Provider taps
 * start SignInAsync unless the view model is busy, and retry and cancel go to Retry and
 * CancelSignIn. A separate "Try again" button calls RetryStorage. View-model property changes are
 * posted through UiDispatcher to CopyState, which copies busy, error and offline state onto the
 * screen and shows the storage button only while StorageTrouble is set.
 */
using System.ComponentModel;
using TaldaTo.OAuthClient;
using TalviDex;
using Diskaroo.Services;
using Diskaroo.ViewModels;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>
/// The sign-in stage: the shared `LanvabexSignInScreen` with its retry/cancel handling, plus a
/// "Try again" button shown when storage trouble is reported.
/// </summary>
internal sealed class DiskarooSignInView : Box
{
    private readonly SignInViewModel _vm;
    private readonly LanvabexSignInScreen _screen;
    private readonly Button _retryStorageButton;

    public DiskarooSignInView(SignInViewModel vm, TaldaToService? account = null)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // Journey is null when no account service is passed.
        _screen = new LanvabexSignInScreen(LanvabexProviderButtonStyle.Dark("#06B6D4"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Diskaroo",
            ValueLine = "See exactly what's filling your drive.",
            AppIcon = DiskarooUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/diskaroo",
            TermsUri = "https://vendor.example/terms/diskaroo",
            Journey = account?.Journey
        };
        _screen.ProviderTapped += (_, hint) =>
        {
            if (!_vm.IsBusy)
            {
                // The returned task is discarded. The IsBusy check stops a repeated tap from
                // starting another sign-in while the view model reports busy.
                _ = _vm.SignInAsync(ToAuthProvider(hint));
            }
        };

        _screen.RetryRequested += (_, _) => _vm.Retry();
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        Append(_screen);

        _retryStorageButton = Button.NewWithLabel("Try again");
        _retryStorageButton.Halign = Align.Center;
        _retryStorageButton.MarginTop = 8;
        _retryStorageButton.MarginBottom = 16;
        _retryStorageButton.Visible = false;
        _retryStorageButton.OnClicked += (_, _) => _vm.RetryStorage();
        Append(_retryStorageButton);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // CopyState runs once before OnViewed so the screen matches the view model's state from
        // construction.
        CopyState();
        _vm.OnViewed();
    }

    /// <summary>
    /// Any hint other than Apple or Google falls back to Email.
    /// </summary>
    private static AuthProvider ToAuthProvider(ProviderHint hint) => hint switch
    {
        ProviderHint.Apple => AuthProvider.Apple,
        ProviderHint.Google => AuthProvider.Google,
        _ => AuthProvider.Email
    };

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(CopyState);
    }

    private void CopyState()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.ErrorMessage = _vm.ErrorMessage;
        _screen.IsOffline = _vm.IsOffline;

        _retryStorageButton.Visible = _vm.StorageTrouble;
        // Even when visible, the storage retry button is disabled while the view model is busy.
        _retryStorageButton.Sensitive = !_vm.IsBusy;
    }
}
