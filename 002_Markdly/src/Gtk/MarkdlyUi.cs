/*
 * Builds the app's full-window welcome and sign-in screens by wrapping shared library screens and
 * setting the app name, logo, legal links and journey on them. It also provides the app's accent
 * and background colour constants. The welcome view forwards Get Started to the view model. The
 * sign-in view wires screen events to SignInViewModel commands and copies busy, error, offline and
 * email state onto the screen, once at construction and again after every property change. Only
 * then does it report the screen as viewed.
 */
using Gtk;
using Gdk;
using System.Reflection;
using TaldaTo;
using TalviDex;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Markdly.Services;
using Markdly.ViewModels;
using LanvabexGtk = TalviDex.GtkUi;
using ProviderHint = TaldaTo.OAuthClient.ProviderHint;

namespace Markdly.Gtk;

internal static class MarkdlyUi
{
    public const string Accent = "#268559";
    public const string Bg = "#0B0F14";

    /// <summary>
    /// Loads the embedded logo anew on each call, so each screen gets its own texture.
    /// </summary>
    public static Texture LoadDisplayLogo() => LanvabexGtk.LoadEmbeddedTexture(
        Assembly.GetExecutingAssembly(), "Markdly.Assets.markdly-display-256.png");
}

/// <summary>
/// The welcome screen with the app's identity set, hosted full-window.
/// </summary>
internal sealed class MarkdlyWelcomeView : Box
{
    public MarkdlyWelcomeView(WelcomeViewModel vm)
        : base(LanvabexGtk.NoArgs)
    {
        LanvabexGtk.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var screen = new LanvabexWelcomeScreen(vm.Theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = MarkdlyUi.LoadDisplayLogo()
        };
        screen.PrivacyUri = "https://maker.example/privacy/markdly";
        screen.TermsUri = "https://maker.example/terms/markdly";
        screen.Journey = vm.Journey;

        // Get Started only tells the view model that the welcome is done.
        screen.GetStartedRequested += (_, _) => vm.CompleteWelcome();
        Append(screen);
    }
}

/// <summary>
/// The sign-in screen, bound to the shared view model and hosted full-window. The
/// signed-in email is shown only when the view model is account-aware
/// (<see cref="SignInViewModel.IsAccountAware"/>).
/// </summary>
internal sealed class MarkdlySignInView : Box
{
    private readonly SignInViewModel _vm;
    private readonly LanvabexSignInScreen _screen;

    public MarkdlySignInView(SignInViewModel vm)
        : base(LanvabexGtk.NoArgs)
    {
        LanvabexGtk.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // Provider buttons use the dark style tinted with the app accent.
        _screen = new LanvabexSignInScreen(LanvabexProviderButtonStyle.Dark(MarkdlyUi.Accent))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Markdly",
            ValueLine = "Write markdown. Ship documents.",
            AppIcon = MarkdlyUi.LoadDisplayLogo(),
            PrivacyUri = "https://maker.example/privacy/markdly",
            TermsUri = "https://maker.example/terms/markdly",
            SignedInEmail = vm.IsAccountAware ? vm.SignedInEmail : null,
            Journey = vm.Journey
        };

        // Taps while busy are ignored; the sign-in task is not awaited, and its results reach the
        // screen through the view-model properties CopyState copies.
        _screen.ProviderTapped += (_, hint) => { if (!_vm.IsBusy) _ = _vm.SignInAsync(ToAuthProvider(hint)); };
        _screen.RetryRequested += (_, _) => _vm.Retry();
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _vm.UseDifferentAccount();

        Append(_screen);

        // Subscribing before the first copy keeps any change from being missed, and OnViewed runs
        // last, once the screen shows the current state.
        _vm.PropertyChanged += OnVmPropertyChanged;
        CopyState();
        _vm.OnViewed();
    }

    /// <summary>
    /// Maps the screen's provider hint onto the view model's provider type.
    /// </summary>
    private static AuthProvider ToAuthProvider(ProviderHint hint) => hint switch
    {
        // Hints other than Apple and Google sign in by email.
        ProviderHint.Apple => AuthProvider.Apple,
        ProviderHint.Google => AuthProvider.Google,
        _ => AuthProvider.Email
    };

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => UiDispatcher.Post(CopyState);

    private void CopyState()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.ErrorMessage = _vm.ErrorMessage;
        _screen.IsOffline = _vm.IsOffline;
        // Email is hidden unless the view model is account-aware, the same rule the initializer
        // applies.
        _screen.SignedInEmail = _vm.IsAccountAware ? _vm.SignedInEmail : null;
    }
}
