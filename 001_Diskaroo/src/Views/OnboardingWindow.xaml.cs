/*
 * Runs a three-page onboarding window and keeps its page and any unfinished account action (trial,
 * checkout, restore) in an OnboardingState, so a reopened window returns to the same page and can
 * pick the action up again. Next and Back move _currentPage and store it as a step name through
 * StepForPage and PageForStep, and UpdatePageVisibility redraws the pages, dots and Next label.
 * Every account button goes through RunAccountActionAsync, which locks the buttons, runs a flow
 * that signs in first when needed, and shows the outcome; RecordPendingActionResult then keeps or
 * clears the pending action. When the window loads, ResumePendingActionAsync continues a saved
 * action once. Checkout activation updates from DeviceService are moved onto the UI thread, and
 * analytics events are sent at each step under the device's distinct id.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using TaldaTo.OAuthClient;
using Diskaroo.Models;
using Diskaroo.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfColor = System.Windows.Media.Color;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfProcess = System.Diagnostics.Process;
using WpfProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using WpfShape = System.Windows.Shapes.Shape;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfProviderButtonStyle = GalviRex.LanvabexProviderButtonStyle;
using WpfProviderButtons = GalviRex.LanvabexProviderButtons;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diskaroo.Views;

public partial class OnboardingWindow : Window
{
    private readonly AppSettings _settings;
    private readonly DeviceService _deviceService;
    private readonly OnboardingState _onboardingState;
    /// <summary>
    /// Ranges from 1 to TotalPages; the constructor replaces the starting value with the page for
    /// the saved step.
    /// </summary>
    private int _currentPage = 1;
    private const int TotalPages = 3;
    /// <summary>
    /// Makes paywall_viewed fire once per window, even if the user leaves page 2 and comes back.
    /// </summary>
    private bool _hasTrackedPaywallView;
    /// <summary>
    /// Loaded can be raised more than once for a WPF window, so this guard lets the saved action
    /// resume only on the first load.
    /// </summary>
    private bool _hasHandledResumeAction;
    /// <summary>
    /// How long a started browser sign-in still counts as in progress when choosing the resume
    /// message.
    /// </summary>
    private static readonly TimeSpan AuthResumeWindow = TimeSpan.FromMinutes(5);

    public OnboardingWindow(AppSettings settings, DeviceService deviceService)
    {
        InitializeComponent();
        _settings = settings;
        _deviceService = deviceService;
        // resumed reports whether saved state was found. The saved step picks the page, and
        // writing the page's step back normalises it: "pro_lanes" maps to page 2 and back to
        // "pro_lanes", while an unknown step maps to page 1 and is stored as "welcome".
        _onboardingState = OnboardingState.LoadOrCreate(out var resumed);
        _currentPage = PageForStep(_onboardingState.CurrentStep);
        _onboardingState.MarkStep(StepForPage(_currentPage));

        ProviderButtons.ProviderStyle = WpfProviderButtonStyle.Dark(
            WpfColor.FromRgb(6, 182, 212)
        );
        // Draws the starting page before the window shows; starting on page 2 also sends
        // paywall_viewed from here.
        UpdatePageVisibility();
        UpdateAccountSurface();
        Loaded += OnboardingWindow_Loaded;
        _deviceService.CheckoutActivationStateChanged += OnCheckoutActivationStateChanged;
        // Unsubscribes when the window closes, so the service's event no longer holds a reference
        // to this window or calls into it.
        Closed += (_, _) => _deviceService.CheckoutActivationStateChanged -= OnCheckoutActivationStateChanged;

        AnalyticsService.Track(AnalyticsId(), "onboarding_started", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["resumed"] = resumed,
        });
        AnalyticsService.Track(AnalyticsId(), "onboarding_page_viewed", new Dictionary<string, object?>
        {
            ["page"] = _currentPage,
            ["step"] = StepForPage(_currentPage),
            ["resumed"] = resumed,
        });
    }

    private string AnalyticsId()
    {
        return _deviceService.AnalyticsDistinctId;
    }

    private void UpdatePageVisibility()
    {
        Page1.Visibility = _currentPage == 1 ? Visibility.Visible : Visibility.Collapsed;
        Page2.Visibility = _currentPage == 2 ? Visibility.Visible : Visibility.Collapsed;
        Page3.Visibility = _currentPage == 3 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _currentPage > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Page 2 is the paywall, so Next there means skipping the purchase; page 3 finishes
        // onboarding.
        NextButton.Content = _currentPage switch
        {
            2 => "Continue with Free",
            3 => "Get Started",
            _ => "Next",
        };

        // FindResource throws if the key is missing, so both brush keys must exist in the window's
        // resources.
        var accent = (Brush)FindResource("AccentBrush");
        var inactive = (Brush)FindResource("BorderBrush");
        Dot1.Fill = _currentPage == 1 ? accent : inactive;
        Dot2.Fill = _currentPage == 2 ? accent : inactive;
        Dot3.Fill = _currentPage == 3 ? accent : inactive;

        if (_currentPage == 2 && !_hasTrackedPaywallView)
        {
            _hasTrackedPaywallView = true;
            AnalyticsService.Track(AnalyticsId(), "paywall_viewed", new Dictionary<string, object?>
            {
                ["platform"] = "windows",
                ["source"] = "onboarding",
            });
        }
    }

    private void OnCheckoutActivationStateChanged(CheckoutActivationState state)
    {
        // The service may raise this event on a background thread. The handler re-posts itself to
        // the dispatcher and returns, so the message controls are only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnCheckoutActivationStateChanged(state));
            return;
        }

        // Any state not listed here leaves the current message unchanged.
        switch (state)
        {
            case CheckoutActivationState.Activating:
                ShowAccountMessage("Activating Pro access...", error: false);
                break;
            case CheckoutActivationState.Activated:
                ShowAccountMessage("Pro access activated.", error: false);
                break;
            case CheckoutActivationState.StillPending:
                ShowAccountMessage("Your purchase is confirmed. We're applying it now.", error: false);
                break;
        }
    }

    private async void OnboardingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_hasHandledResumeAction)
            return;
        _hasHandledResumeAction = true;
        await ResumePendingActionAsync();
    }

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // Unlike buy and restore, the trial choice is recorded inside
        // StartTrialFromOnboardingAsync, so resuming a trial records it again.
        var result = await RunAccountActionAsync(
            TrialButton,
            "Starting…",
            "Continue in your browser if sign-in is needed…",
            () => StartTrialFromOnboardingAsync("onboarding"));
        RecordPendingActionResult(result, "trial");
    }

    private async void BuyPro_Click(object sender, RoutedEventArgs e)
    {
        // The stage is "auth" when sign-in must happen first and "checkout" when the user is
        // already signed in; the resume logic later reads this stage.
        _onboardingState.MarkChoice("buy_pro", "checkout", _deviceService.IsSignedIn ? "checkout" : "auth");
        AnalyticsService.Track(AnalyticsId(), "paywall_dismissed", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["source"] = "onboarding_buy_pro",
        });
        var result = await RunAccountActionAsync(
            BuyProButton,
            "Opening…",
            "Opening secure checkout in your browser…",
            () => StartCheckoutFromOnboardingAsync("onboarding"));
        RecordPendingActionResult(result, "checkout");
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        _onboardingState.MarkChoice("restore", "restore", _deviceService.IsSignedIn ? "restore" : "auth");
        AnalyticsService.Track(AnalyticsId(), "restore_started", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["source"] = "onboarding",
        });
        var result = await RunAccountActionAsync(
            RestoreButton,
            "Signing in…",
            "Continue in your browser to sync your purchases…",
            () => RestoreFromOnboardingAsync("onboarding"));
        RecordPendingActionResult(result, "restore");
    }

    /// <summary>
    /// The provider buttons are the signed-out way to restore, and the tapped provider is passed to
    /// sign-in as a hint.
    /// </summary>
    private async void ProviderButtons_ProviderTapped(object? sender, ProviderHint provider)
    {
        _onboardingState.MarkChoice("restore", "restore", _deviceService.IsSignedIn ? "restore" : "auth");
        AnalyticsService.Track(AnalyticsId(), "restore_started", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["source"] = "onboarding",
            ["provider_hint"] = provider.ToString().ToLowerInvariant(),
        });
        var result = await RunAccountActionAsync(
            RestoreButton,
            "Signing in…",
            "Continue in your browser to sync your purchases…",
            () => RestoreFromOnboardingAsync("onboarding", provider));
        // Sign-in may have changed the signed-in state, so the provider buttons are swapped for
        // the restore button before the result is recorded.
        UpdateAccountSurface();
        RecordPendingActionResult(result, "restore");
    }

    private void UpdateAccountSurface()
    {
        var signedIn = _deviceService.IsSignedIn;
        ProviderButtons.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        RestoreButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task<AccountFlowResult> RunAccountActionAsync(
        WpfButton actionButton,
        string workingLabel,
        string workingMessage,
        Func<Task<AccountFlowResult>> action)
    {
        // Disables every account control so that two flows cannot run at the same time.
        TrialButton.IsEnabled = false;
        BuyProButton.IsEnabled = false;
        RestoreButton.IsEnabled = false;
        ProviderButtons.IsBusy = true;
        // The original label is saved so the finally block can put it back even if the action
        // throws; an exception still reaches the async void caller.
        var original = actionButton.Content;
        actionButton.Content = workingLabel;
        ShowAccountMessage(workingMessage, error: false);

        try
        {
            var result = await action();
            // The result's own message wins. Without one, None counts as success ("Done.") and any
            // other type gets the generic retry text.
            var text = result.Message ?? (result.Type == AccountFlowResultType.None ? "Done." : "That did not complete. Try again.");
            // Only these three types show in red; Pending and the other types use the normal
            // secondary text colour.
            var error = result.Type is AccountFlowResultType.Failure or AccountFlowResultType.TimedOut or
                AccountFlowResultType.ConfigurationFailed;
            ShowAccountMessage(text, error);
            return result;
        }
        finally
        {
            actionButton.Content = original;
            TrialButton.IsEnabled = true;
            BuyProButton.IsEnabled = true;
            RestoreButton.IsEnabled = true;
            ProviderButtons.IsBusy = false;
        }
    }

    private async Task<AccountFlowResult> StartTrialFromOnboardingAsync(string source)
    {
        _onboardingState.MarkChoice("trial", "trial", _deviceService.IsSignedIn ? "trial" : "auth");
        if (!_deviceService.IsSignedIn)
        {
            // A sign-in result of None means sign-in succeeded and the flow goes on. Any other
            // type is returned as is, before a pending action is recorded.
            var signIn = await _deviceService.SignInAsync($"trial:{source}");
            if (signIn.Type != AccountFlowResultType.None)
                return signIn;
        }

        // The action is recorded before the trial starts, so a later ResumePendingActionAsync can
        // find it if the flow does not finish.
        _onboardingState.MarkPendingAction("trial", "trial");
        return await _deviceService.StartTrialAsync(source);
    }

    private async Task<AccountFlowResult> StartCheckoutFromOnboardingAsync(string source)
    {
        if (!_deviceService.IsSignedIn)
        {
            var signIn = await _deviceService.SignInAsync($"checkout:{source}");
            if (signIn.Type != AccountFlowResultType.None)
                return signIn;
        }

        _onboardingState.MarkPendingAction("checkout", "checkout");
        return await _deviceService.StartCheckoutAsync(source);
    }

    private async Task<AccountFlowResult> RestoreFromOnboardingAsync(string source, ProviderHint? providerHint = null)
    {
        if (!_deviceService.IsSignedIn)
        {
            // default fills the middle parameter, and providerHint is null when the flow comes
            // from the restore button or a resume.
            var signIn = await _deviceService.SignInAsync($"{source}_restore", default, providerHint);
            if (signIn.Type != AccountFlowResultType.None)
                return signIn;
        }

        _onboardingState.MarkPendingAction("restore", "restore");
        // Restore counts as successful only if the refreshed result reports Pro; the event name
        // and entitlement_active both come from IsPro.
        var result = await _deviceService.RefreshEntitlementsAsync();
        AnalyticsService.Track(AnalyticsId(), result.IsPro ? "restore_completed" : "restore_failed", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["source"] = source,
            ["entitlement_active"] = result.IsPro,
            ["provider_hint"] = providerHint?.ToString().ToLowerInvariant() ?? "none",
        });
        return result;
    }

    private async Task ResumePendingActionAsync()
    {
        // Resume runs only when the window opens on the paywall page (page 2) with a saved action.
        if (_currentPage != 2 || string.IsNullOrWhiteSpace(_onboardingState.PendingAction))
            return;

        // A signed-in Pro user has nothing left to resume, so the saved action is dropped.
        if (_deviceService.IsSignedIn && _settings.IsPro)
        {
            _onboardingState.ClearPendingAction();
            ShowAccountMessage("Pro access is active for this TaldaTo.", error: false);
            return;
        }

        switch (_onboardingState.PendingAction)
        {
            case "trial":
                // Still signed out means the earlier sign-in did not finish; the user gets
                // guidance instead of starting a new browser flow on load.
                if (!_deviceService.IsSignedIn)
                {
                    ShowAuthResumeMessage("trial");
                    return;
                }

                var trialResult = await RunAccountActionAsync(
                    TrialButton,
                    "Starting…",
                    "Finishing trial setup…",
                    () => StartTrialFromOnboardingAsync("onboarding_resume"));
                RecordPendingActionResult(trialResult, "trial");
                break;
            case "checkout":
                if (!_deviceService.IsSignedIn)
                {
                    ShowAuthResumeMessage("checkout");
                    return;
                }

                // Stage "checkout" means checkout was already opened. An empty
                // PendingCheckoutState counts as checkout having returned, and a non-empty one
                // counts as still open, so checkout is not opened a second time.
                if (_onboardingState.PendingActionStage == "checkout")
                {
                    if (string.IsNullOrWhiteSpace(_settings.PendingCheckoutState))
                    {
                        _onboardingState.ClearPendingAction();
                        ShowAccountMessage(
                            _settings.IsPro
                                ? "Pro access is active for this TaldaTo."
                                : "Checkout returned. If Pro access has not appeared yet, use Sign In / Restore to refresh.",
                            error: false);
                        return;
                    }

                    ShowAccountMessage("Checkout is still open in your browser. Return to Diskaroo after it completes.", error: false);
                    return;
                }

                // Reached when the stage was not "checkout", for example "auth": sign-in has now
                // finished, so checkout starts.
                var checkoutResult = await RunAccountActionAsync(
                    BuyProButton,
                    "Opening…",
                    "Opening secure checkout in your browser…",
                    () => StartCheckoutFromOnboardingAsync("onboarding_resume"));
                RecordPendingActionResult(checkoutResult, "checkout");
                break;
            case "restore":
                if (!_deviceService.IsSignedIn)
                {
                    ShowAuthResumeMessage("restore");
                    return;
                }

                var restoreResult = await RunAccountActionAsync(
                    RestoreButton,
                    "Refreshing…",
                    "Refreshing Pro access…",
                    () => RestoreFromOnboardingAsync("onboarding_resume"));
                RecordPendingActionResult(restoreResult, "restore");
                break;
        }
    }

    private void RecordPendingActionResult(AccountFlowResult result, string action)
    {
        // A timed-out flow keeps its pending action so the next load can resume it.
        if (result.Type == AccountFlowResultType.TimedOut)
            return;

        // A pending checkout is kept at stage "checkout", which makes a resume wait rather than
        // reopen checkout. A pending trial or restore falls through and is cleared.
        if (action == "checkout" && result.Type == AccountFlowResultType.Pending)
        {
            _onboardingState.MarkPendingAction("checkout", "checkout");
            return;
        }

        // Success, failure and every other result drop the saved action.
        _onboardingState.ClearPendingAction();
    }

    private void ShowAuthResumeMessage(string action)
    {
        // If sign-in started within AuthResumeWindow, the browser is assumed to be still open. For
        // example, a sign-in started 3 minutes ago gets the "continue in your browser" text, while
        // one started 6 minutes ago gets the saved-intent text that names a button.
        if (HasFreshPendingAuth())
        {
            ShowAccountMessage($"Continue in your browser to finish sign-in. Diskaroo will resume {action} when you return.", error: false);
            return;
        }

        // Maps each action to the label of the button that restarts it, with generic wording for
        // any other action.
        var button = action switch
        {
            "trial" => "Start Trial",
            "checkout" => "Buy Pro",
            "restore" => "Sign In / Restore",
            _ => "the saved action",
        };
        ShowAccountMessage($"Diskaroo saved your {action} intent. Choose {button} to continue.", error: false);
    }

    private bool HasFreshPendingAuth()
    {
        // Needs both a non-empty auth state and a start time. The start time is compared with
        // DateTime.UtcNow, so it is treated as UTC.
        return !string.IsNullOrWhiteSpace(_settings.PendingAuthState)
            && _settings.PendingAuthStartedAt is { } startedAt
            && DateTime.UtcNow - startedAt <= AuthResumeWindow;
    }

    private void ShowAccountMessage(string text, bool error)
    {
        AccountMessage.Text = text;
        // Errors get a new red brush each time; other messages use the theme's secondary text
        // brush.
        AccountMessage.Foreground = error
            ? new WpfSolidColorBrush(WpfColor.FromRgb(255, 99, 99))
            : (Brush)FindResource("TextSecondaryBrush");
        AccountMessage.Visibility = Visibility.Visible;
    }

    private void Privacy_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/privacy/diskaroo");
    private void Terms_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/terms/diskaroo");

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Next on the last page finishes onboarding: the completion flag is saved to settings and
        // the onboarding state is completed and cleared before the window closes.
        if (_currentPage >= TotalPages)
        {
            _settings.HasCompletedOnboarding = true;
            _settings.Save();
            _onboardingState.CompleteAndClear();
            AnalyticsService.Track(AnalyticsId(), "onboarding_completed", new Dictionary<string, object?>
            {
                ["platform"] = "windows",
                ["user_choice"] = _onboardingState.UserChoice,
            });
            Close();
        }
        else
        {
            // Leaving the paywall with Next counts as choosing the free tier, with empty action
            // and stage, and is tracked both as continue_with_free and as a paywall dismissal.
            if (_currentPage == 2)
            {
                _onboardingState.MarkChoice("continue_free", "", "");
                AnalyticsService.Track(AnalyticsId(), "continue_with_free", new Dictionary<string, object?>
                {
                    ["platform"] = "windows",
                    ["source"] = "onboarding",
                });
                AnalyticsService.Track(AnalyticsId(), "paywall_dismissed", new Dictionary<string, object?>
                {
                    ["platform"] = "windows",
                    ["source"] = "onboarding",
                });
            }
            _currentPage++;
            // Each page change is stored as a step, so a reopened window starts on the page the
            // user left.
            _onboardingState.MarkStep(StepForPage(_currentPage));
            UpdatePageVisibility();
            AnalyticsService.Track(AnalyticsId(), "onboarding_page_viewed", new Dictionary<string, object?>
            {
                ["page"] = _currentPage,
                ["step"] = StepForPage(_currentPage),
            });
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Back does not change the recorded choice or send a page_viewed event; it only moves the
        // page and stores the step.
        if (_currentPage > 1)
        {
            _currentPage--;
            _onboardingState.MarkStep(StepForPage(_currentPage));
            UpdatePageVisibility();
        }
    }

    /// <summary>
    /// Inverse of StepForPage; any other step, including "welcome", starts on page 1.
    /// </summary>
    private static int PageForStep(string step)
    {
        return step switch
        {
            "pro_lanes" => 2,
            "ready_to_scan" => 3,
            _ => 1,
        };
    }

    /// <summary>
    /// Any page other than 2 or 3 is stored as "welcome".
    /// </summary>
    private static string StepForPage(int page)
    {
        return page switch
        {
            2 => "pro_lanes",
            3 => "ready_to_scan",
            _ => "welcome",
        };
    }

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default browser; .NET Core's
    /// ProcessStartInfo defaults it to false.
    /// </summary>
    private static void OpenUrl(string url) => WpfProcess.Start(new WpfProcessStartInfo(url) { UseShellExecute = true });
}
