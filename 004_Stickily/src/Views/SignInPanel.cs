using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using TaldaTo.OAuthClient;
using GalviRex;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Views;

/// <summary>
/// Desktop sign-in surface backed by the shared Taldato library.
/// A single full-window <see cref="UserControl"/>, driving a shared
/// <see cref="LanvabexSignInScreen"/>: welcome header, per-provider buttons,
/// disclosure links, error states, and a blocking offline state with
/// one-click Retry.
///
/// <para>Account work runs through the caller's <see cref="LicenseService"/>. The panel
/// signals <see cref="SignedIn"/> plus <see cref="WasInteractive"/> so the host decides
/// how to transition.</para>
///
/// <para>Sign-in needs the network, so the panel probes the identity host on load,
/// after a failed sign-in, and on Retry; if the request can't be issued, the blocking
/// offline state is shown until a <b>Retry</b> succeeds.</para>
/// </summary>
public sealed class SignInPanel : UserControl
{
    /// <summary>One shared client for the connectivity probe.</summary>
    private static readonly System.Net.Http.HttpClient ProbeHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly LicenseService _licenseService;
    private readonly string _source;

    private readonly LanvabexSignInScreen _screen;

    private bool _didRunLoaded;
    private bool _didTrackShown;

    /// <summary>True while a provider sign-in is in flight; makes a second tap a no-op.</summary>
    private bool _isSigningIn;

    // Cancellation source of the sign-in currently in flight, if any.
    private System.Threading.CancellationTokenSource? _signInCts;

    /// <summary>
    /// Raised when the person is signed in, with whether it was interactive and the provider used.
    /// </summary>
    public event Action<bool, ProviderHint?>? SignedIn;

    /// <summary>The <c>interactive</c> value last passed to <see cref="SignedIn"/>.</summary>
    public bool WasInteractive { get; private set; }

    public ProviderHint? LastProviderHint { get; private set; }

    public SignInPanel(
        AppSettings settings,
        LicenseService licenseService,
        DeviceService deviceService,
        string source)
    {
        _licenseService = licenseService;
        _source = source;

        Background = StickiTheme.CreamBrush;
        AutomationProperties.SetAutomationId(this, "SignInPanel");

        _screen = new LanvabexSignInScreen
        {
            AppName = "Sticki.ly",
            ValueLine = "Quick notes plus any file, synced across all your devices.",
            AppIcon = LoadAppIcon(),
            ProviderStyle = LanvabexProviderButtonStyle.Light(
                Color.FromRgb(255, 217, 61)),
            PrivacyUri = new Uri("https://legal.example/privacy/stickily"),
            TermsUri   = new Uri("https://legal.example/terms/stickily")
        };

        _screen.ProviderTapped += OnProviderTapped;
        _screen.RetryRequested += OnRetryRequested;
        _screen.SignInCancelRequested += OnSignInCancelRequested;

        Content = _screen;
        Loaded += OnLoaded;
    }

    // ---- Lifecycle --------------------------------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // WPF raises Loaded again each time the panel re-enters the visual tree, so the check and
        // the probe run only once per instance.
        if (_didRunLoaded) return;
        _didRunLoaded = true;

        try
        {
            _screen.IsBusy = true;
            _screen.BusyText = "Checking your account…";

            // Already signed in: the panel signals at once and leaves IsBusy set, so the spinner
            // stays up while the host transitions.
            if (_licenseService.IsAuthenticated)
            {
                CompleteSignIn(interactive: false, providerHint: null);
                return;
            }

            // Busy is cleared before the probe, so the provider buttons are usable while
            // connectivity is still being checked.
            _screen.IsBusy = false;

            if (!_didTrackShown)
            {
                _didTrackShown = true;
                Analytics.Track(_licenseService.AnalyticsId(), "login_screen_shown", new Dictionary<string, object> { ["source"] = _source });
            }

            // ConfigureAwait(true) resumes on the UI thread, which setting IsOffline needs.
            _screen.IsOffline = !await ProbeConnectivityAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StickilyLog.Warn("auth", "SignInPanel.OnLoaded failed; showing generic sign-in error", ex);
            _screen.IsBusy = false;
            _screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
        }
    }

    // ---- Account flows ----------------------------------------------------

    private async void OnProviderTapped(object? sender, ProviderHint hint)
    {
        if (_isSigningIn) return;

        _isSigningIn = true;
        _screen.ErrorMessage = null;
        _screen.IsBusy = true;
        _screen.BusyText = "Finish signing in using your browser.";

        // Kept in a local so the finally block disposes this run's source even after the field is
        // cleared.
        var cts = new System.Threading.CancellationTokenSource();
        _signInCts = cts;

        try
        {
            var result = await _licenseService.SignInAsync(_source, cts.Token, hint)
                .ConfigureAwait(true);

            if (result.Type == AccountActionResultType.Success)
            {
                // IsBusy stays true on success; only the text changes while the host takes over.
                _screen.BusyText = "Checking your account…";
                CompleteSignIn(interactive: true, providerHint: hint);
                return;
            }

            _screen.IsBusy = false;

            // A cancel the person asked for clears the message whatever result type came back,
            // even an error.
            if (cts.IsCancellationRequested)
            {
                _screen.ErrorMessage = null;
                return;
            }

            if (result.Type == AccountActionResultType.Cancelled)
            {
                _screen.ErrorMessage = null;
                return;
            }

            // A real error: show the offline state if the host is unreachable, otherwise the message.
            if (!await ProbeConnectivityAsync().ConfigureAwait(true))
            {
                _screen.IsOffline = true;
                return;
            }

            _screen.ErrorMessage = result.Message ?? "Sign-in didn't finish. Please try again.";
        }
        catch (Exception ex)
        {
            StickilyLog.Warn("auth", "OnProviderTapped sign-in flow failed; showing error", ex);
            _screen.IsBusy = false;
            if (!await ProbeConnectivityAsync().ConfigureAwait(true))
            {
                _screen.IsOffline = true;
                return;
            }
            _screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
        }
        finally
        {
            // The field is cleared before disposal so the cancel handler never reaches a disposed
            // source.
            _signInCts = null;
            cts.Dispose();
            _isSigningIn = false;
        }
    }

    private void OnSignInCancelRequested(object? sender, EventArgs e)
    {
        if (_isSigningIn)
        {
            // Cancel only while a sign-in is in flight; when none is running this is a no-op.
            _signInCts?.Cancel();
        }
    }

    /// <summary>
    /// The blocking offline state's <b>Retry</b> button: re-probe the identity host; if
    /// the network is back, hide the state so the person can tap a provider.
    /// </summary>
    private async void OnRetryRequested(object? sender, EventArgs e)
    {
        try
        {
            _screen.IsOffline = !await ProbeConnectivityAsync().ConfigureAwait(true);
        }
        catch { _screen.IsOffline = true; }
    }

    private void CompleteSignIn(bool interactive, ProviderHint? providerHint)
    {
        // The properties are set before the event fires so handlers that read them see this
        // sign-in's values.
        WasInteractive = interactive;
        LastProviderHint = providerHint;
        SignedIn?.Invoke(interactive, providerHint);
    }

    // ---- Helpers ----------------------------------------------------------

    /// <summary>
    /// Reachability check against the identity host: any HTTP response counts as
    /// online; failing to issue the request (or timing out) counts as offline.
    /// </summary>
    private static async Task<bool> ProbeConnectivityAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://identity.example/api/whoami");
            // Any status code, 4xx and 5xx included, counts as online. Only a send failure or the
            // 8-second timeout returns false.
            using var response = await ProbeHttp.SendAsync(request).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The app's own icon for the card's header badge, read straight off the pack URI
    /// and decoded to the largest frame.
    /// </summary>
    private static ImageSource? LoadAppIcon()
    {
        try
        {
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/app.ico"));
            // A missing resource yields no icon rather than an error.
            if (info?.Stream == null) return null;
            using var stream = info.Stream;
            // OnLoad decodes the whole stream now, before the using disposes it.
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // Picks the widest frame, e.g. 256 over 16 pixels. An empty frame list gives no icon.
            var frame = decoder.Frames
                .OrderByDescending(f => f.PixelWidth)
                .FirstOrDefault();
            if (frame == null) return null;
            // Freezing makes the frame immutable and usable from any thread.
            if (frame.CanFreeze) frame.Freeze();
            return frame;
        }
        catch { return null; }
    }
}
