using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using TaldaTo.OAuthClient;
using GalviRex;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Stickily.Views;

public partial class OnboardingWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LicenseService _licenseService;
    private readonly DeviceService _deviceService;
    private int _page;
    private bool _busy;

    public OnboardingWindow(AppSettings settings, LicenseService licenseService, DeviceService deviceService)
    {
        _settings = settings;
        _licenseService = licenseService;
        _deviceService = deviceService;
        InitializeComponent();
        ProviderButtons.ProviderStyle = LanvabexProviderButtonStyle.Light(Color.FromRgb(0xFF, 0xD9, 0x3D));
        ShowPage(0);
        UpdateAccountSurface();
        // The window is draggable from any spot that doesn't handle the click itself, such as
        // buttons.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) ShellActions.TryBeginDragMove(this, "OnboardingWindow drag move"); };
        Analytics.Track(_licenseService.AnalyticsId(), "onboarding_started",
            new System.Collections.Generic.Dictionary<string, object?> { ["platform"] = "windows" });
        Analytics.Track(_licenseService.AnalyticsId(), "onboarding_page_viewed",
            new System.Collections.Generic.Dictionary<string, object?> { ["page"] = 0 });
    }

    private void ShowPage(int page)
    {
        // _page starts at 0, so the constructor's ShowPage(0) does not count as a change and sends
        // no event. The constructor tracks page 0 itself instead.
        var changed = _page != page;
        _page = page;
        WelcomePage.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = page == 0 ? Visibility.Collapsed : Visibility.Visible;
        // On the account page, Next doubles as "Use local draft", and Next_Click routes it to
        // ContinueLocalDraft.
        NextButton.Content = page == 0 ? "Next" : "Use local draft";
        if (changed)
        {
            Analytics.Track(_licenseService.AnalyticsId(), "onboarding_page_viewed",
                new System.Collections.Generic.Dictionary<string, object?> { ["page"] = page });
        }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page == 0) ShowPage(1);
        else ContinueLocalDraft();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // The guard keeps the page index from going below 0.
        if (_page > 0) ShowPage(_page - 1);
    }

    // Bridge the shared provider buttons to the host's sign-in flow; single-flight is
    // enforced via _busy.
    private async void SignIn_Click(object sender, RoutedEventArgs e)
        => await RunSignInAsync(null);

    private async void ProviderButtons_ProviderTapped(object? sender, ProviderHint provider)
        => await RunSignInAsync(provider);

    private async Task RunSignInAsync(ProviderHint? providerHint)
        => await RunBusyAsync("Opening browser...", async () =>
        {
            var result = await _licenseService.SignInAsync("onboarding", provider: providerHint);
            ShowResult(result, "Signed in.");
            // Only a successful sign-in closes the window. Any other result stays on screen with
            // its message.
            if (result.Type == AccountActionResultType.Success)
            {
                // A successful sign-in into a non-Pro account is tracked as choosing the free
                // tier.
                if (!_licenseService.IsPro)
                {
                    Analytics.Track(_licenseService.AnalyticsId(), "continue_with_free",
                        new System.Collections.Generic.Dictionary<string, object?> { ["source"] = "onboarding" });
                }
                // Refresh first so the provider buttons are hidden and the account button appears
                // before the welcome screen opens.
                UpdateAccountSurface();
                await MaybeShowWelcomeAsync();
                Finish("signed_in");
            }
        });

    private async Task MaybeShowWelcomeAsync()
    {
        // Once the welcome screen has been seen, this returns at once and callers continue
        // straight to their action.
        if (_settings.HasSeenWelcomeScreen) return;
        var welcome = new WelcomeWindow(_licenseService, _deviceService) { Owner = this };
        // The task completes only when the welcome window closes. This makes the caller wait, so
        // Finish, and with it Close, runs only after the welcome screen is dismissed.
        var tcs = new TaskCompletionSource<bool>();
        welcome.Closed += (_, _) =>
        {
            // Record that the welcome screen has been seen on close, however it was closed, so it
            // appears at most once across sessions.
            _settings.HasSeenWelcomeScreen = true;
            _settings.Save();
            tcs.TrySetResult(true);
        };
        welcome.Show();
        await tcs.Task;
    }

    // Account surface: when signed out, show the shared provider buttons; once signed in,
    // hide them and show the account button instead.
    private void UpdateAccountSurface()
    {
        var signedIn = _licenseService.IsAuthenticated;
        ProviderButtons.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignInButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    // Start the Pro trial. If signed out, trigger browser sign-in first.
    private async void Trial_Click(object sender, RoutedEventArgs e)
        => await RunAuthenticatedActionAsync(
            action: () => _licenseService.StartTrialAsync("onboarding"),
            busyText: "Setting up your trial…");

    // Open the Pro checkout; the user stays on screen until the account is Pro.
    private async void BuyPro_Click(object sender, RoutedEventArgs e)
        => await RunAuthenticatedActionAsync(
            action: () => _licenseService.StartCheckoutAsync("onboarding"),
            busyText: "Activating Pro access…",
            requireProToFinish: true);

    // Sync purchases for the signed-in account.
    private async void Restore_Click(object sender, RoutedEventArgs e)
        => await RunAuthenticatedActionAsync(
            action: () => _licenseService.RestorePurchasesAsync("onboarding"),
            busyText: "Syncing purchases…");

    private void LocalDraft_Click(object sender, RoutedEventArgs e)
        => ContinueLocalDraft();

    // Shared driver for the authenticated purchase CTAs (trial / buy Pro / restore). A product
    // action is actionable while signed in; if the visitor isn't, we kick off sign-in first
    // and only run the action once that succeeds. requireProToFinish gates "Buy Pro" so a
    // signed-in-but-still-free result keeps the user on screen to pick another option.
    private async Task RunAuthenticatedActionAsync(Func<Task<AccountActionResult>> action, string busyText, bool requireProToFinish = false)
    {
        if (!_licenseService.IsAuthenticated)
        {
            SetBusy(true, "Opening browser...");
            try
            {
                var signIn = await _licenseService.SignInAsync("onboarding");
                ShowResult(signIn, "Signed in.");
                // A failed or cancelled sign-in leaves the window open with the error shown, and
                // the requested action never runs.
                if (signIn.Type != AccountActionResultType.Success)
                {
                    return;
                }
                // Surface the Welcome screen before the user's pending action runs.
                await MaybeShowWelcomeAsync();
            }
            finally
            {
                // Busy must be cleared before RunBusyAsync below. That method returns without
                // running anything while _busy is true, so without this reset the pending action
                // would be skipped.
                SetBusy(false, "Sync purchases");
            }
        }

        await RunBusyAsync(busyText, async () =>
        {
            var result = await action();
            ShowResult(result, "Done.");
            if (result.Type == AccountActionResultType.Success)
            {
                // For Buy Pro, a success that still leaves the account free keeps the window open
                // with its status message, so the user can pick another option.
                if (requireProToFinish && !result.IsPro)
                {
                    return;
                }
                if (!result.IsPro)
                {
                    Analytics.Track(_licenseService.AnalyticsId(), "continue_with_free",
                        new System.Collections.Generic.Dictionary<string, object?> { ["source"] = "onboarding" });
                }
                // The outcome reflects the action's own IsPro result. The completion event then
                // reports the service's IsPro separately.
                Finish(result.IsPro ? "pro" : "signed_in_free");
            }
        });
    }

    // Single-flight: ignore a new tap while a request is in flight, and always reset busy
    // state even on failure.
    private async Task RunBusyAsync(string busyText, Func<Task> action)
    {
        if (_busy) return;
        SetBusy(true, busyText);
        try
        {
            await action();
        }
        finally
        {
            SetBusy(false, "Sync purchases");
        }
    }

    private void SetBusy(bool busy, string signInText)
    {
        _busy = busy;
        ProviderButtons.IsBusy = busy;
        SignInButton.IsEnabled = !busy;
        TrialButton.IsEnabled = !busy;
        BuyProButton.IsEnabled = !busy;
        RestoreButton.IsEnabled = !busy;
        LocalDraftButton.IsEnabled = !busy;
        NextButton.IsEnabled = !busy;
        BackButton.IsEnabled = !busy;
        // While busy, the sign-in button shows the progress text. Afterwards it shows "Signed in"
        // or "Sync purchases" based on the current auth state, so the text passed in only matters
        // when busy is true.
        SignInButton.Content = busy ? signInText : (_licenseService.IsAuthenticated ? "Signed in" : "Sync purchases");
    }

    private void ContinueLocalDraft()
    {
        Analytics.Track(_licenseService.AnalyticsId(), "continue_local_draft",
            new System.Collections.Generic.Dictionary<string, object?> { ["source"] = "onboarding" });
        Finish("local_draft");
    }

    private void Finish(string outcome)
    {
        // Mark onboarding complete before tracking and closing, so the flag is saved even if
        // anything after this point fails. Saving twice is avoided because MarkComplete only
        // writes when the flag is still false.
        MarkComplete();
        Analytics.Track(_licenseService.AnalyticsId(), "onboarding_completed",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["last_page"] = _page,
                ["outcome"] = outcome,
                ["is_pro"] = _licenseService.IsPro
            });
        Close();
    }

    private void MarkComplete()
    {
        // Save only on the first transition, so repeated calls do not rewrite settings.
        if (!_settings.HasCompletedOnboarding)
        {
            _settings.HasCompletedOnboarding = true;
            _settings.Save();
        }
    }

    private void ShowResult(AccountActionResult result, string successFallback)
    {
        // A null message falls back to the given text. Any non-success type is colored as an
        // error.
        var text = result.Message ?? successFallback;
        var isError = result.Type != AccountActionResultType.Success;
        ApplyStatus(text, isError);
    }

    // Only show the status TextBlock when there's actually a message.
    private void ApplyStatus(string message, bool isError)
    {
        // An empty message hides the status line rather than showing a blank colored block.
        if (string.IsNullOrEmpty(message))
        {
            StatusMessage.Visibility = Visibility.Collapsed;
            return;
        }
        StatusMessage.Text = message;
        StatusMessage.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(0xC2, 0x41, 0x0C))
            : new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D));
        StatusMessage.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window any other way, such as the title bar or Alt+F4, also counts as
        // finishing onboarding. When Finish has already run, this call does nothing.
        MarkComplete();
        base.OnClosed(e);
    }
}
