using System.Threading;
using System.Threading.Tasks;
using TaldaTo.OAuthClient;
using TalviDex;
using Stickily.Services;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// Hosts the shared branded sign-in / welcome-back screen.
///
/// The branded screen (<see cref="LanvabexSignInScreen"/>) from
/// TaldaTo.Gtk is the account door in every journey. The
/// screen carries no purchases — a signed-in account continues
/// onward to the plan choice.
/// </summary>
internal sealed class StickilySignInView : global::Gtk.Box
{
    private readonly LicenseService _license;
    private readonly StickilyFlowViewModel _vm;
    private readonly LanvabexSignInScreen _screen;

    /// <summary>
    /// True from a provider tap until sign-in fails or is cancelled. After success it stays set,
    /// which blocks further taps.
    /// </summary>
    private bool _isSigningIn;
    private CancellationTokenSource? _signInCts;

    public StickilySignInView(LicenseService license, StickilyFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        _license = license;
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _screen = new LanvabexSignInScreen(LanvabexProviderButtonStyle.Light(StickilyUi.Accent))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Sticki.ly",
            ValueLine = "Quick notes plus any file, synced across all your devices.",
            AppIcon = StickilyUi.LoadAppIcon(),
            PrivacyUri = "https://docs.example/privacy/stickily",
            TermsUri = "https://docs.example/terms/stickily",
            Journey = vm.Journey,
        };
        // Fire-and-forget; SignInAsync catches no exceptions of its own.
        _screen.ProviderTapped += (_, hint) => _ = SignInAsync(hint);
        _screen.RetryRequested += (_, _) => _ = ProbeConnectivityAsync();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _screen.CancelRequested += (_, _) =>
        {
            // Cancel only while a sign-in runs. Otherwise _signInCts is null or already disposed.
            if (_isSigningIn) _signInCts?.Cancel();
        };
        Append(_screen);

        // Account transitions refresh the returning header; probe
        // connectivity on entry.
        _vm.PropertyChanged += (_, _) => UiDispatcher.Post(RefreshAccountHeader);
        RefreshAccountHeader();
        _ = ProbeConnectivityAsync();
    }

    /// <summary>
    /// Push the signed-in email into the branded screen's returning
    /// header (shown when an account exists).
    /// </summary>
    private void RefreshAccountHeader()
    {
        _screen.SignedInEmail = _vm.SignedInEmail;
    }

    /// <summary>
    /// Reflect the real connection probe into the screen's offline
    /// state. Run on entry and on every Retry.
    /// </summary>
    private async Task ProbeConnectivityAsync()
    {
        // The probe resumes off the UI context, so the result is posted back before touching the
        // screen.
        bool offline = await StickilyFlowViewModel.IsOfflineAsync().ConfigureAwait(false);
        UiDispatcher.Post(() => _screen.IsOffline = offline);
    }

    /// <summary>
    /// Run the provider sign-in and reflect progress on the screen.
    /// Success hands over to <see cref="StickilyFlowViewModel"/>.
    /// Failure and cancel restore the buttons.
    /// </summary>
    private async Task SignInAsync(ProviderHint hint)
    {
        // A second provider tap during a sign-in is ignored.
        if (_isSigningIn) return;
        _isSigningIn = true;
        _screen.ErrorMessage = null;
        _screen.IsBusy = true;
        _screen.BusyText = "Finish signing in using your browser.";

        // Kept in a local so finally disposes this source even if the field is reused.
        var cts = new CancellationTokenSource();
        _signInCts = cts;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the screen writes below
            // need no posting.
            AccountActionResult result = await _license
                .SignInAsync("login_first", cts.Token, hint)
                .ConfigureAwait(true);

            if (result.Type == AccountActionResultType.Success)
            {
                // The screen stays busy on success. The view model now owns the next step, and
                // finally leaves _isSigningIn set.
                _screen.BusyText = "Checking your account…";
                _vm.OnSignedIn();
                return;
            }

            _screen.IsBusy = false;

            // Cancellation is checked before the result type, so a user cancel never shows an
            // error.
            if (cts.IsCancellationRequested)
            {
                _screen.ErrorMessage = null;
                return;
            }

            // These failures carry a message worth showing as is. Anything else falls through to
            // the offline check.
            if (result.Type is AccountActionResultType.BadStateOrCsrf or AccountActionResultType.AppError)
            {
                _screen.ErrorMessage = result.Message;
                return;
            }

            // A network failure usually means the link dropped; show
            // the offline state with its Retry path.
            if (await StickilyFlowViewModel.IsOfflineAsync().ConfigureAwait(true))
            {
                _screen.IsOffline = true;
                return;
            }

            _screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
        }
        finally
        {
            // Cleared before Dispose so CancelRequested cannot reach a disposed source.
            _signInCts = null;
            cts.Dispose();
            // Reset only when the screen is no longer busy, meaning failure or cancel; success
            // keeps the guard up.
            if (!_screen.IsBusy) _isSigningIn = false;
        }
    }
}
