/*
 * Runs the first-launch onboarding window, where the user can continue free, buy Pro, or sign in
 * or restore through the app-wide paywall provider, with progress and results shown in one status
 * line. Each account button goes through RunAccountActionAsync, which disables the buttons, awaits
 * the provider call and turns the returned result type into a status message. Browser flows that
 * finish later report back through the provider's AccountFlowCompleted event, whose handler runs
 * on the UI thread and is removed when the window closes. Every exit path marks onboarding as
 * seen.
 */
using System.Windows;
using System.Windows.Media;
using TaldaTo.OAuthClient;
using GalviRex;
using Markdly.Models;
using Markdly.Services;

namespace Markdly.Views;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// These three properties read from the running App on each access, so the window keeps no
    /// copies of settings, paywall or subscription state.
    /// </summary>
    private AppSettings Settings => ((App)System.Windows.Application.Current).Settings;
    private Lanvabex.Paywall.IPaywallProvider Entitlement => ((App)System.Windows.Application.Current).Paywall;
    private SubscriptionService Subscription => ((App)System.Windows.Application.Current).SubscriptionService;

    public OnboardingWindow()
    {
        InitializeComponent();
        ProviderButtons.ProviderStyle = LanvabexProviderButtonStyle.Dark(Color.FromRgb(0x26, 0x85, 0x59));
        Loaded += OnboardingWindow_Loaded;
        Closed += OnboardingWindow_Closed;
        // The provider outlives this window; the matching unsubscribe in the Closed handler stops
        // it from keeping a closed window referenced and updating it.
        Entitlement.AccountFlowCompleted += Entitlement_AccountFlowCompleted;
        // Runs before the window is shown so the choice between provider buttons and the
        // sign-in/restore button is right on first display.
        UpdateAccountSurface();
    }

    private void OnboardingWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        AnalyticsService.Track("onboarding_started", new Dictionary<string, object>() { ["surface"] = "v3_onboarding" });
        AnalyticsService.Track("onboarding_page_viewed", new Dictionary<string, object>()
        {
            ["surface"] = "v3_onboarding",
            ["page"] = "pro_lanes"
        });
    }

    private void OnboardingWindow_Closed(object? sender, EventArgs e)
    {
        Entitlement.AccountFlowCompleted -= Entitlement_AccountFlowCompleted;
        // Closing by any means, including the title bar, counts as having seen onboarding.
        MarkOnboardingSeen();
    }

    private void Entitlement_AccountFlowCompleted(object? sender, AccountFlowResult result)
    {
        // Invoke moves the update onto this window's dispatcher; buttons are re-enabled because
        // the flow may end after RunAccountActionAsync already returned a Pending result.
        Dispatcher.Invoke(() =>
        {
            SetButtonsEnabled(true);
            UpdateAccountSurface();
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                ShowStatus(result.Message, result.Type == AccountFlowResultType.Failed);
            }
        });
    }

    private void ContinueFree_Click(object sender, RoutedEventArgs e)
    {
        MarkOnboardingSeen();
        AnalyticsService.Track("continue_with_free", new Dictionary<string, object>()
        {
            ["surface"] = "v3_onboarding",
            ["method"] = "explicit"
        });
        AnalyticsService.Track("onboarding_completed", new Dictionary<string, object>()
        {
            ["surface"] = "v3_onboarding",
            ["path"] = "free"
        });
        Close();
    }

    private async void BuyPro_Click(object sender, RoutedEventArgs e)
    {
        MarkOnboardingSeen();
        await RunAccountActionAsync(
            "Starting checkout...",
            () => Entitlement.StartCheckoutAsync(),
            "Finish checkout in your browser. markd.ly will continue automatically.");
    }

    private async void SignInRestore_Click(object sender, RoutedEventArgs e)
    {
        MarkOnboardingSeen();
        // A signed-in user gets an entitlement refresh instead of a new sign-in.
        if (Settings.IsSignedIn)
        {
            await RunAccountActionAsync(
                "Restoring...",
                () => Entitlement.RefreshEntitlementAsync(reason: "onboarding_restore"),
                "Pro access refreshed.");
            return;
        }

        await RunAccountActionAsync(
            "Opening sign-in...",
            () => Entitlement.SignInAsync("restore"),
            "Sign-in continues in your browser. markd.ly will update when it's done.");
    }

    private async void ProviderButtons_ProviderTapped(object? sender, ProviderHint provider)
    {
        MarkOnboardingSeen();
        await RunAccountActionAsync(
            "Opening sign-in...",
            () => Entitlement.SignInAsync("restore", provider),
            "Sign-in continues in your browser. markd.ly will update when it's done.");
        // Rechecks the signed-in flag after the call so the visible buttons match any change made
        // while it ran.
        UpdateAccountSurface();
    }

    private void UpdateAccountSurface()
    {
        var signedIn = Settings.IsSignedIn;
        ProviderButtons.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignInRestoreButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RunAccountActionAsync(string busyText, Func<Task<AccountFlowResult>> action, string successFallback)
    {
        // The finally block re-enables the buttons even if the action throws; the exception then
        // reaches the async void click handler. A Cancelled result leaves the busy text showing.
        // Example: BuyPro returning Pending with a null Message shows its browser fallback text,
        // unless Subscription.IsPro is already true, which replaces any message with the Pro
        // notice.
        SetButtonsEnabled(false);
        ShowStatus(busyText, false);
        AccountFlowResult result;
        try
        {
            result = await action();
        }
        finally
        {
            SetButtonsEnabled(true);
        }

        if (result.Type is AccountFlowResultType.Success or AccountFlowResultType.Pending)
        {
            ShowStatus(result.Message ?? successFallback, false);
        }
        else if (result.Type != AccountFlowResultType.Cancelled)
        {
            ShowStatus(result.Message ?? "That did not finish. Please try again.", true);
        }

        if (Subscription.IsPro)
        {
            ShowStatus("Markdly Pro is active.", false);
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        ContinueFreeButton.IsEnabled = enabled;
        BuyProButton.IsEnabled = enabled;
        SignInRestoreButton.IsEnabled = enabled;
        // The provider button control takes a busy flag, so it is the inverse of enabled.
        ProviderButtons.IsBusy = !enabled;
    }

    private void ShowStatus(string message, bool error)
    {
        StatusMessage.Text = message;
        // Errors use a fixed red; other text uses the TextSecondaryBrush resource, and
        // FindResource throws if that key cannot be found.
        StatusMessage.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x63, 0x63))
            : (Brush)FindResource("TextSecondaryBrush");
        StatusMessage.Visibility = Visibility.Visible;
    }

    private void MarkOnboardingSeen()
    {
        // Makes repeat calls from the handlers and Closed cheap: settings are saved only the first
        // time.
        if (Settings.HasSeenOnboarding) return;
        Settings.HasSeenOnboarding = true;
        Settings.Save();
    }
}
