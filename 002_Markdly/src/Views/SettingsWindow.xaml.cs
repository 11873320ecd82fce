/*
 * Code-behind for the settings window. On load it copies AppSettings and service state into the
 * controls, and most handlers write a change straight back, save, and ask the owning MainWindow to
 * reapply editor preferences or refresh its preview. Purchase and account panels are drawn by
 * RenderProTab, which gets its layout from SettingsPlanPresentation and ends by calling
 * RenderAccountSurfaces. That render reruns on paywall events, after each account action, on a
 * one-minute trial tick and after a background entitlement refresh. The _loadingPlacement,
 * _loadingSnippet and _loadingThemes flags stop write-back while controls are filled from code,
 * and Closed undoes the paywall subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Lanvabex.Paywall;
using Lanvabex.Updates;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using MarkdlyAccount = Markdly.Services.TaldaToObserver;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.Utilities;
using UpdateProviderRegistry = Lanvabex.Updates.UpdateProviderRegistry;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfListBox = System.Windows.Controls.ListBox;

namespace Markdly.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Each of these properties casts Application.Current to App and reads the service again on
    /// every access, so nothing is cached on the window. The cast throws InvalidCastException if
    /// the running application is not App.
    /// </summary>
    private AppSettings Settings => ((App)System.Windows.Application.Current).Settings;
    private IPaywallProvider Entitlement => ((App)System.Windows.Application.Current).Paywall;
    private SubscriptionService Subscription => ((App)System.Windows.Application.Current).SubscriptionService;
    /// <summary>
    /// Observer may be null, so every caller checks it before use.
    /// </summary>
    private MarkdlyAccount? Observer => ((App)System.Windows.Application.Current).TaldaToObserver;
    private SnippetService Snippets => ((App)System.Windows.Application.Current).SnippetService;
    private ThemeService ThemeService => ((App)System.Windows.Application.Current).ThemeService;

    /// <summary>The signed-in email to surface as Purchase > Signed in as line 1; null when unknown.</summary>
    private string? AccountEmail
    {
        get
        {
            // A null at any link in the chain gives null. A blank or whitespace email also becomes
            // null, so callers can use the pattern `is { } email` and trust the result is
            // non-empty.
            var email = Observer?.Manager?.Account?.Email;
            return string.IsNullOrWhiteSpace(email) ? null : email;
        }
    }

    /// <summary>True when the user tapped Sign Out so the window can, on close, route them on to the welcome screen.</summary>
    internal
    bool SignedOut
    {
        get;
        private set;
    }

    /// <summary>True when the user tapped the sign-in buttons to hand the window back to the caller to show the sign-in screen instead.</summary>
    internal
    bool SignInRequested
    {
        get;
        private set;
    }

    /// <summary>
    /// The paywall events are subscribed here, before Loaded, so an event raised early still
    /// reaches the window. SettingsWindow_Closed removes both handlers.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
        // The second argument is true when the app theme is not light.
        LanvabexWindowChrome.Apply(this, AppTheme.IsLight is false);
        Loaded += SettingsWindow_Loaded;
        Closed += SettingsWindow_Closed;
        Entitlement.AccountFlowCompleted += Entitlement_AccountFlowCompleted;
        Entitlement.EntitlementsChanged += Entitlement_EntitlementsChanged;
    }

    /// <summary>
    /// Fills every tab from the stored settings and then starts the asynchronous reads. The order
    /// matters: WireAccountHub runs before RenderProTab binds the hub.
    /// </summary>
    private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        foreach (WpfComboBoxItem item in ViewModeCombo.Items)
        {
            if ((string?)item.Tag == Settings.ViewMode) { ViewModeCombo.SelectedItem = item; break; }
        }
        // If the stored ViewMode matches no item tag, the item tagged "split" is selected. If no
        // item has that tag, the combo stays empty.
        if (ViewModeCombo.SelectedItem == null)
        {
            foreach (WpfComboBoxItem item in ViewModeCombo.Items)
            {
                if ((string?)item.Tag == "split") { ViewModeCombo.SelectedItem = item; break; }
            }
        }
        RestoreSessionCheck.IsChecked = Settings.RestoreSession;

        NewDocumentPlacementTitle.Text = "Open new documents in";
        NewDocumentPlacementCaption.Text = "Used when you open a document while another is already open.";
        // The flag makes NewDocumentPlacement_Changed ignore this programmatic change, so loading
        // never saves. Windows maps to index 1 and every other value maps to index 0.
        _loadingPlacement = true;
        NewDocumentPlacementPicker.SelectedIndex = Settings.NewDocumentPlacement == NewDocumentPlacement.Windows ? 1 : 0;
        _loadingPlacement = false;
        FontSizeBox.Text = Settings.EditorFontSize.ToString();
        WordWrapCheck.IsChecked = Settings.WordWrapEnabled;
        SyntaxHighlightCheck.IsChecked = Settings.SyntaxHighlightEnabled;
        ScrollSyncCheck.IsChecked = Settings.ScrollSync;
        VimModeCheck.IsChecked = Settings.VimModeEnabled;
        // The checkbox shows consent, which is the inverse of the stored opt-out flag.
        AnalyticsCheck.IsChecked = !Settings.AnalyticsOptOut;
        WireAccountHub();

        AboutVersion.Text = "Version " + Constants.Version;
        DiagnosticsEnabledCheck.IsChecked = Settings.DiagnosticsEnabled;
        VerboseDiagnosticsCheck.IsChecked = Settings.VerboseDiagnosticsEnabled;
        // Fire-and-forget: InitErrorTelemetryToggleAsync catches and logs its own failures.
        _ = InitErrorTelemetryToggleAsync();

        BetaUpdatesCheck.IsChecked = Settings.ResolveBetaUpdates(UpdateProviderRegistry.InstalledIsPrerelease());
        UpdatesVersionText.Text = "You're on version " + Constants.Version + ".";
        UpdateDiagnosticsButtonVisibility();

        AnalyticsService.Track("settings_viewed");

        RenderProTab();
        LoadSnippetsTab();
        LoadThemesTab();

        // The entitlement refresh runs off the UI thread, only when signed in and an observer
        // exists. Dispatcher.Invoke brings the result back for RenderAccountSurfaces. Only the
        // account surfaces are redrawn here, not the whole Pro tab. On failure the panels already
        // drawn stay as they were.
        if (Settings.IsSignedIn && Observer != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Observer.RefreshAccountEntitlementsAsync().ConfigureAwait(false);
                    Dispatcher.Invoke(RenderAccountSurfaces);
                }
                catch (Exception ex)
                {
                    MarkdlyDiagnosticLog.Warn("checkout", "Settings account entitlement refresh failed; keeping last-known account surfaces.", ex);
                }
            });
        }
    }

    /// <summary>
    /// Unsubscribing releases the provider's references to this window and stops renders into a
    /// closed window. The timer is stopped and dropped for the same reason.
    /// </summary>
    private void SettingsWindow_Closed(object? sender, EventArgs e)
    {
        Entitlement.AccountFlowCompleted -= Entitlement_AccountFlowCompleted;
        Entitlement.EntitlementsChanged -= Entitlement_EntitlementsChanged;
        _trialClock?.Stop();
        _trialClock = null;
    }

    // One ~60s tick keeps the trial remainder line counting down; started and stopped off
    // the render so nothing spins once the surface is settled.
    private DispatcherTimer? _trialClock;

    /// <summary>
    /// The timer is created once and reused. Its Tick calls RenderProTab, which calls back here
    /// with presentation.TrialTimer, so the clock stops itself as soon as the trial line is no
    /// longer shown.
    /// </summary>
    private void RenderTrialClock(bool running)
    {
        if (!running)
        {
            _trialClock?.Stop();
            return;
        }

        if (_trialClock == null)
        {
            _trialClock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _trialClock.Tick += (_, _) => RenderProTab();
        }

        if (!_trialClock.IsEnabled)
        {
            _trialClock.Start();
        }
    }

    /// <summary>
    /// The event may arrive on any thread. IsLoaded skips the render when the window is not loaded
    /// yet or has already closed.
    /// </summary>
    private void Entitlement_EntitlementsChanged(object? sender, EntitlementsChangedEventArgs e)
    {
        // The render needs the UI thread.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded)
            {
                RenderProTab();
            }
        });
    }

    /// <summary>
    /// Invoke is synchronous, so the raising thread waits until the message and render finish. The
    /// message is shown as an error only when the result type is Failed.
    /// </summary>
    private void Entitlement_AccountFlowCompleted(object? sender, AccountFlowResult result)
    {
        Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrWhiteSpace(result.Message)) ShowAccountMessage(result.Message, error: result.Type == AccountFlowResultType.Failed);
            RenderProTab();
        });
    }

    /// <summary>
    /// Picks one of three layouts. Signed out or no observer hides everything. Not purchased but
    /// owning other apps shows the cross-app headline. Purchased shows the portfolio card. In every
    /// other case AllAppsSection stays visible with both panels hidden.
    /// </summary>
    private void RenderAccountSurfaces()
    {
        var observer = Observer;
        var signedIn = Settings.IsSignedIn;
        var purchased = Subscription.IsPurchased;

        if (!signedIn || observer == null)
        {
            CrossAppPanel.Visibility = Visibility.Collapsed;
            PortfolioPanel.Visibility = Visibility.Collapsed;
            AllAppsSection.Visibility = Visibility.Collapsed;
            return;
        }

        // The hub is rebound before any branching, so it shows the latest entitlements whenever
        // the user is signed in.
        AccountHub.Bind(observer.AccountEntitlements, Subscription.IsPurchased, AccountEmail, Subscription.IsPurchased);
        AllAppsSection.Visibility = Visibility.Visible;

        var crossApp = observer.CrossAppEntitlements();

        // For example, not purchased with crossApp.Count of 3 gives "You own 3 Lanvabex Pro apps
        // on this account."
        if (!purchased && crossApp.Count > 0)
        {
            CrossAppHeadline.Text = crossApp.Count == 1
                ? "You own 1 Lanvabex Pro app on this account."
                : $"You own {crossApp.Count} Lanvabex Pro apps on this account.";
            CrossAppPanel.Visibility = Visibility.Visible;
            PortfolioPanel.Visibility = Visibility.Collapsed;
            return;
        }

        if (purchased)
        {
            var email = AccountEmail;
            if (email is not null)
            {
                PortfolioSignedInAs.Text = "Signed in as " + email;
                PortfolioSignedInAs.Visibility = Visibility.Visible;
            }
            else
            {
                PortfolioSignedInAs.Visibility = Visibility.Collapsed;
            }

            // crossApp counts only other apps here. For example, 2 gives "You also own 2 other
            // Lanvabex Pro apps on this account."
            var otherOwned = crossApp.Count;
            if (otherOwned > 0)
            {
                PortfolioOtherApps.Text = otherOwned == 1
                    ? "You also own 1 other Lanvabex Pro app on this account."
                    : $"You also own {otherOwned} other Lanvabex Pro apps on this account.";
                PortfolioOtherApps.Visibility = Visibility.Visible;
            }
            else
            {
                PortfolioOtherApps.Visibility = Visibility.Collapsed;
            }

            PortfolioPanel.Visibility = Visibility.Visible;
            CrossAppPanel.Visibility = Visibility.Collapsed;
            return;
        }

        CrossAppPanel.Visibility = Visibility.Collapsed;
        PortfolioPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The account manager's AccessState is preferred. Without an observer or manager, the state is
    /// built from Subscription.IsUnlocked: Entitled with a null argument, or Unentitled.
    /// </summary>
    private
    TaldaTo.Onboarding.AccessState AccessStateForTrialLine()
    {
        var manager = ((App)System.Windows.Application.Current).TaldaToObserver?.Manager;
        if (manager != null)
        {
            return manager.AccessState;
        }
        return Subscription.IsUnlocked ? TaldaTo.Onboarding.AccessState.Entitled(null) : TaldaTo.Onboarding.AccessState.Unentitled;
    }

    /// <summary>
    /// The owner-or-purchase layout comes from two inputs: whether the subscription state is
    /// Purchased, and the access kind. SettingsPlanPresentation.For turns them into the flags read
    /// below.
    /// </summary>
    private void RenderProTab()
    {
        var isPurchased = Subscription.AccessState == Markdly.Services.AccessState.Purchased;
        var access = AccessStateForTrialLine();
        var presentation = SettingsPlanPresentation.For(isPurchased, access.Kind);
        // The timer is set before the panels are drawn, so every render path starts or stops it.
        RenderTrialClock(presentation.TrialTimer);
        if (presentation.OwnerPanel)
        {
            UnlockedPanel.Visibility = Visibility.Visible;
            PurchasePanel.Visibility = Visibility.Collapsed;
            UnlockedAccount.Text = AccountEmail is { } email ? "Unlocked for " + email : "Unlocked";
            // EntitledSince is shown in local time in "MMM d, yyyy" form. With no date the line is
            // left empty.
            UnlockedDate.Text = Subscription.EntitledSince is { } since ? $"Refreshed {since.ToLocalTime():MMM d, yyyy}" : "";
        }
        else
        {
            UnlockedPanel.Visibility = Visibility.Collapsed;
            PurchasePanel.Visibility = presentation.PurchasePanel ? Visibility.Visible : Visibility.Collapsed;
            PurchaseHeadlineText.Text = OnboardingCopy.HookTitle("Markdly") + " · " + OfferPrices.Default.OneTimeDisplay;
            PurchaseHeadlineText.Visibility = presentation.Headline ? Visibility.Visible : Visibility.Collapsed;
            PurchaseBreakdown.Visibility = presentation.Breakdown ? Visibility.Visible : Visibility.Collapsed;
            UnlockProButton.Visibility = presentation.SeeOffers ? Visibility.Visible : Visibility.Collapsed;
            if (presentation.TrialTimer)
            {
                // The remaining time is measured against the current UTC time on each render. The
                // one-minute timer redraws it so the countdown moves forward.
                TrialStatusText.Text = OnboardingCopy.ChipText(access.Remaining(DateTimeOffset.UtcNow));
                TrialStatusText.Visibility = Visibility.Visible;
            }
            else
            {
                TrialStatusText.Visibility = Visibility.Collapsed;
            }
        }
        RenderAccountSurfaces();
        // The account status line, restore button, sign-out link, plan pill and footers all depend
        // only on whether the user is signed in. They are set after both panel layouts.
        AccountStatusText.Text = Settings.IsSignedIn
            ? (AccountEmail is { } signedInEmail ? "Signed in as " + signedInEmail : "Signed in to your TaldaTo")
            : "Sign in to unlock Markdly or restore a previous purchase.";
        SignInRestoreButton.Content = Settings.IsSignedIn
            ? "Sync purchases"
            : "Sign in to Markdly with your TaldaTo";
        SignOutHyperlink.Visibility = Settings.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        PlanPillText.Text = isPurchased ? "Unlocked" : Settings.IsSignedIn ? "Locked" : "Not signed in";
        AlreadyPaidFooter.Visibility = Settings.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountManageSection.Visibility = Settings.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!Settings.IsSignedIn)
        {
            AllAppsSection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// View mode, restore-session and analytics consent are saved only by this button. The other
    /// general toggles save as soon as they change.
    /// </summary>
    private void SaveGeneral_Click(object sender, RoutedEventArgs e)
    {
        // With no selection or a non-string tag, the stored ViewMode is left unchanged.
        var vmTag = (ViewModeCombo.SelectedItem as WpfComboBoxItem)?.Tag as string;
        if (vmTag != null) Settings.ViewMode = vmTag;
        Settings.RestoreSession = RestoreSessionCheck.IsChecked == true;

        var newOptOut = AnalyticsCheck.IsChecked != true;
        // AnalyticsService.SetOptedOut is called only when the choice actually flips, while the
        // setting is always written.
        var changed = newOptOut != Settings.AnalyticsOptOut;
        Settings.AnalyticsOptOut = newOptOut;
        if (changed) AnalyticsService.SetOptedOut(newOptOut);

        Settings.Save();
        AnalyticsService.Track("settings_saved");
        FlashSavedStatus();
    }

    private bool _loadingPlacement;

    private void NewDocumentPlacement_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection change that SettingsWindow_Loaded makes itself.
        if (_loadingPlacement) return;
        // Only the picker's own selection writes the setting, and only onto a real pick.
        if (!ReferenceEquals(e.OriginalSource, NewDocumentPlacementPicker))
        {
            return;
        }
        // Ignores clears, multiple additions and items without a string tag.
        if (e.AddedItems.Count != 1 || e.AddedItems[0] is not WpfComboBoxItem selected || selected.Tag is not string tag)
        {
            return;
        }

        var placement = NewDocumentPlacements.Parse(tag);
        // No save happens when the parsed placement equals the stored one.
        if (placement == Settings.NewDocumentPlacement) return;
        Settings.NewDocumentPlacement = placement;
        Settings.Save();
    }

    /// <summary>
    /// Input made entirely of control characters is marked handled, so it never reaches the
    /// picker's own text input. Empty text is let through.
    /// </summary>
    private void NewDocumentPlacementPicker_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Text) && e.Text.All(char.IsControl))
        {
            e.Handled = true;
        }
    }

    private void FontSize_LostFocus(object sender, RoutedEventArgs e)
    {
        // Accepts whole numbers from 8 to 48 inclusive. For example, "14" is saved and applied,
        // while "7", "49" or "abc" put back the stored size.
        if (int.TryParse(FontSizeBox.Text, out var size) && size >= 8 && size <= 48)
        {
            Settings.EditorFontSize = size;
            Settings.Save();
            ApplyEditorPreferences();
        }
        else
        {
            FontSizeBox.Text = Settings.EditorFontSize.ToString();
        }
    }

    private void WordWrap_Toggled(object sender, RoutedEventArgs e)
    {
        // Word wrap and syntax highlighting save and reapply to the editor at once. Scroll sync
        // and Vim mode below only save.
        Settings.WordWrapEnabled = WordWrapCheck.IsChecked == true;
        Settings.Save();
        ApplyEditorPreferences();
    }

    private void SyntaxHighlight_Toggled(object sender, RoutedEventArgs e)
    {
        Settings.SyntaxHighlightEnabled = SyntaxHighlightCheck.IsChecked == true;
        Settings.Save();
        ApplyEditorPreferences();
    }

    private void ScrollSync_Toggled(object sender, RoutedEventArgs e)
    {
        Settings.ScrollSync = ScrollSyncCheck.IsChecked == true;
        Settings.Save();
    }

    private void VimMode_Toggled(object sender, RoutedEventArgs e)
    {
        Settings.VimModeEnabled = VimModeCheck.IsChecked == true;
        Settings.Save();
    }

    /// <summary>
    /// Does nothing unless the owner is the MainWindow. The setting is still saved either way.
    /// </summary>
    private void ApplyEditorPreferences()
    {
        if (Owner is global::Markdly.MainWindow main) main.ApplyEditorPreferences();
    }

    /// <summary>
    /// Runs for 2200 ms in total: opacity reaches 1 by 180 ms, holds until 1800 ms, then fades to 0
    /// by 2200 ms.
    /// </summary>
    private void FlashSavedStatus()
    {
        if (SavedStatusText == null) return;
        // Clearing the running animation first lets a quick second save restart the flash from the
        // start.
        SavedStatusText.BeginAnimation(UIElement.OpacityProperty, null);
        var anim = new DoubleAnimationUsingKeyFrames { Duration = new Duration(TimeSpan.FromMilliseconds(2200)) };
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1800))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));
        SavedStatusText.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private void PrivacyLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri, "PrivacyLink");
        e.Handled = true;
    }

    /// <summary>
    /// When the app's main window is the MainWindow, its offers sheet is shown in place of a direct
    /// checkout. Otherwise checkout runs through RunAccountActionAsync.
    /// </summary>
    private void UnlockPro_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Application.Current.MainWindow is global::Markdly.MainWindow main)
        {
            main.ShowOffersSheet(TaldaTo.Onboarding.OffersOrigin.InApp);
            return;
        }

        _ = RunAccountActionAsync("Starting checkout...", () => Entitlement.StartCheckoutAsync(), "Continue in your browser to finish checkout.");
    }

    /// <summary>
    /// When signed in, this refreshes entitlements as a restore.
    /// </summary>
    private async void SignInRestore_Click(object sender, RoutedEventArgs e)
    {
        // Tapped while signed out this is the sign-in door, not a restore: the window
        // hands back to the caller, which presents the sign-in screen.
        if (!Settings.IsSignedIn)
        {
            SignInRequested = true;
            Close();
            return;
        }

        AnalyticsService.Track("restore_started", new Dictionary<string, object?> { ["source"] = "settings" });
        var result = await RunAccountActionAsync("Restoring...", () => Entitlement.RefreshEntitlementAsync("restore"), "Purchases restored.");
        // Only Success counts as completed in analytics. Pending is tracked as failed here, even
        // though RunAccountActionAsync shows it as a success message.
        AnalyticsService.Track(result.Type == AccountFlowResultType.Success ? "restore_completed" : "restore_failed", new Dictionary<string, object?> { ["source"] = "settings" });
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // A mis-tap on this single-hyperlink text must not wipe the account, so sign-out
        // confirms in the app's own modal before anything is cleared.
        if (!MarkdlyDialog.Confirm(this, "Markdly",
            "Sign out of Markdly on this PC?\n\nYour markdown files stay where they are; you can sign back in any time.",
            "Sign Out", "Cancel"))
        {
            return;
        }

        // Close the Settings window first and route to the welcome screen; the account work
        // happens after, once the dispatcher has yielded.
        SignedOut = true;
        Close();
        // Yielding at Background priority lets the close and the caller's routing run before the
        // account is cleared.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        try
        {
            // The window is already closed at this point, so a failure can only be logged, not
            // shown.
            await Entitlement.ClearLocalAccountAsync();
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "Signing out from Settings failed.", ex);
        }
    }

    /// <summary>
    /// On failure the window stays open with an error message. On success it shows the message,
    /// redraws and closes. The finally block re-enables the button before either outcome continues.
    /// </summary>
    private async void ResetLocalData_Click(object sender, RoutedEventArgs e)
    {
        if (!MarkdlyDialog.Confirm(this, "Markdly",
            "This signs you out and clears local data on this PC. You'll need to sign in again. "
            + "Your documents are never touched. Continue?",
            "Reset & Clear", "Cancel", destructive: true))
        {
            return;
        }
        ResetLocalDataButton.IsEnabled = false;
        try
        {
            await Entitlement.ResetAndClearLocalDataAsync();
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "Resetting local data from Settings failed.", ex);
            ShowAccountMessage("Local data could not be cleared. Please try again.", error: true);
            return;
        }
        finally
        {
            ResetLocalDataButton.IsEnabled = true;
        }
        ShowAccountMessage("Local data cleared. Sign in again to restore your purchase.");
        RenderProTab();
        Close();
    }

    /// <summary>
    /// The button stays disabled while the portal address is fetched, so repeat clicks cannot start
    /// several requests.
    /// </summary>
    private async void ManageReceipt_Click(object sender, RoutedEventArgs e)
    {
        ManageReceiptButton.IsEnabled = false;
        try
        {
            OpenUrl(await Entitlement.GetSubscriptionPortalUrlAsync(), "ManageReceipt");
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("checkout", "Opening the subscription portal failed.", ex);
            ShowAccountMessage("The subscription page could not be opened. Please try again.", error: true);
        }
        finally
        {
            ManageReceiptButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The account buttons are disabled while the action runs. If the action throws, the finally
    /// block re-enables them and the exception propagates, skipping the message and render. Success
    /// or Pending shows the result's message, or successMessage when there is none. Cancelled
    /// leaves the busy text showing. Anything else shows the error text.
    /// </summary>
    private async Task<AccountFlowResult> RunAccountActionAsync(string busyText, Func<Task<AccountFlowResult>> action, string successMessage)
    {
        SetAccountButtonsEnabled(false);
        ShowAccountMessage(busyText);
        AccountFlowResult result;
        try
        {
            result = await action();
        }
        finally
        {
            SetAccountButtonsEnabled(true);
        }

        if (result.Type is AccountFlowResultType.Success or AccountFlowResultType.Pending)
            ShowAccountMessage(result.Message ?? successMessage);
        else if (result.Type != AccountFlowResultType.Cancelled)
            ShowAccountMessage(result.Message ?? "The account action failed. Please try again.", error: true);

        RenderProTab();
        return result;
    }

    /// <summary>
    /// Only the unlock and sign-in/restore buttons are toggled.
    /// </summary>
    private void SetAccountButtonsEnabled(bool enabled)
    {
        UnlockProButton.IsEnabled = enabled;
        SignInRestoreButton.IsEnabled = enabled;
    }

    /// <summary>
    /// SetResourceReference binds to the brush resource rather than copying it, so the colour
    /// follows theme changes.
    /// </summary>
    private void ShowAccountMessage(string text, bool error = false)
    {
        AccountMessage.Text = text;
        AccountMessage.SetResourceReference(Control.ForegroundProperty, error ? "DangerBrush" : "TextSecondaryBrush");
        AccountMessage.Visibility = Visibility.Visible;
    }

    // ---- Account access: portfolio card + account hub ----

    private void PortfolioManage_Click(object sender, RoutedEventArgs e)
    {
        // Opens the account page through the shell and records which surface the click came from.
        OpenUrl("https://vendor.example/account", "PortfolioManage");
        AnalyticsService.Track("portfolio_manage_clicked", new Dictionary<string, object?> { ["surface"] = "settings_pro" });
    }

    /// <summary>
    /// Set once the hub handlers are attached, so a second WireAccountHub call cannot attach them
    /// twice.
    /// </summary>
    private bool _accountHubWired;

    /// <summary>Wire the shared hub's events to the window's buttons. Once per window.</summary>
    private void WireAccountHub()
    {
        if (_accountHubWired)
            return;
        _accountHubWired = true;
        // The hub's manage request reuses the receipt-portal flow, including its disabled button
        // and error message.
        AccountHub.ManageMarkdlyRequested += (_, _) => ManageReceipt_Click(this, new RoutedEventArgs());
        // The slug the hub supplies is appended to a fixed base address.
        AccountHub.OpenAppPageRequested += (_, slug) => OpenUrl("https://vendor.example/" + slug, "AccountHubOpenApp");
        AccountHub.AnnualUpsellRequested += async (_, _) => await OnAnnualUpsellAsync();
    }

    /// <summary>Upgrade to annual from the Settings account hub.</summary>
    private async Task OnAnnualUpsellAsync()
    {
        AnalyticsService.Track("annual_upsell_opened", new Dictionary<string, object?> { ["source"] = "account_hub" });
        // Starts a checkout for the "premium_annual" slot tagged with the hub as its source, with
        // the same busy text and messages as other account actions.
        await RunAccountActionAsync("Starting checkout...", () => Entitlement.StartSlotCheckoutAsync("premium_annual", "account_hub"), "Continue in your browser to finish checkout.");
    }

    private void AccountManage_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://vendor.example/account", "AccountManage");
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://vendor.example/delete-account/markdly", "DeleteAccount");
    }

    // ---------------- Snippets tab (split list + inline editor) ----------------

    private void LoadSnippetsTab()
    {
        // Selects the first snippet, which fills the editor through SnippetList_SelectionChanged.
        // An empty list hides the editor.
        RefreshSnippetList();
        if (SnippetList.Items.Count > 0) SnippetList.SelectedIndex = 0;
        else SnippetEditorPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The selection is restored by Id rather than by reference, so it survives the new ItemsSource
    /// that GetAll returns.
    /// </summary>
    private void RefreshSnippetList()
    {
        var selectedId = (SnippetList.SelectedItem as Snippet)?.Id;
        SnippetList.ItemsSource = Snippets.GetAll();
        if (selectedId is { } id)
        {
            var match = SnippetList.Items.Cast<Snippet>().FirstOrDefault(s => s.Id == id);
            if (match != null) SnippetList.SelectedItem = match;
        }
    }

    private void SnippetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection hides the editor.
        if (SnippetList.SelectedItem is not Snippet s)
        {
            SnippetEditorPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Without this flag, each box assignment would fire SnippetField_Changed and save a
        // half-loaded mix, such as the new name with the old trigger and body.
        _loadingSnippet = true;
        SnippetNameBox.Text = s.Name;
        SnippetTriggerBox.Text = s.Trigger;
        SnippetBodyBox.Text = s.Body;
        SnippetEditorPanel.Visibility = Visibility.Visible;
        _loadingSnippet = false;
    }

    private void SnippetField_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingSnippet) return;
        if (SnippetList.SelectedItem is not Snippet s) return;
        // Every keystroke in any box writes all three fields and calls Snippets.Update.
        s.Name = SnippetNameBox.Text;
        s.Trigger = SnippetTriggerBox.Text;
        s.Body = SnippetBodyBox.Text;
        Snippets.Update(s);
        var keepId = s.Id;
        // Refresh redraws the list so a renamed snippet shows its new name. The selection is then
        // checked by Id in case the refresh moved it.
        SnippetList.Items.Refresh();
        // Re-select if the selection moved.
        if (SnippetList.SelectedItem is not Snippet current || current.Id != keepId)
        {
            var match = SnippetList.Items.Cast<Snippet>().FirstOrDefault(x => x.Id == keepId);
            if (match != null) SnippetList.SelectedItem = match;
        }
    }

    private void AddSnippet_Click(object sender, RoutedEventArgs e)
    {
        // The snippet's Id is read after Snippets.Add, then used to find and select it in the
        // rebuilt list.
        var newSnippet = new Snippet { Name = "New Snippet", Trigger = ";new", Body = "…" };
        Snippets.Add(newSnippet);
        RefreshSnippetList();
        var match = SnippetList.Items.Cast<Snippet>().FirstOrDefault(x => x.Id == newSnippet.Id);
        if (match != null) SnippetList.SelectedItem = match;
        // Focus with everything selected means typing replaces the "New Snippet" placeholder at
        // once.
        SnippetNameBox.Focus();
        SnippetNameBox.SelectAll();
        AnalyticsService.Track("snippet_added");
    }

    private void RemoveSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetList.SelectedItem is not Snippet s) return;
        Snippets.Remove(s.Id);
        RefreshSnippetList();
        // After a removal the first remaining snippet is selected. With none left, the index is -1
        // and the editor is hidden.
        SnippetList.SelectedIndex = SnippetList.Items.Count > 0 ? 0 : -1;
        if (SnippetList.SelectedIndex < 0) SnippetEditorPanel.Visibility = Visibility.Collapsed;
        AnalyticsService.Track("snippet_removed");
    }

    private void ResetSnippets_Click(object sender, RoutedEventArgs e)
    {
        if (!MarkdlyDialog.Confirm(this, "Markdly",
            "Reset snippets to the built-in defaults? Your custom snippets will be removed.",
            "Reset Snippets", "Cancel", destructive: true))
        {
            return;
        }
        Snippets.ResetToDefaults();
        RefreshSnippetList();
        // Setting the index fires SnippetList_SelectionChanged, which fills or hides the editor.
        SnippetList.SelectedIndex = SnippetList.Items.Count > 0 ? 0 : -1;
        AnalyticsService.Track("snippets_reset");
    }

    // ---------------- Themes tab (theme picker + custom CSS) ----------------

    private void LoadThemesTab()
    {
        // The flag keeps the theme handlers from saving or refreshing the preview while the
        // controls are filled.
        _loadingThemes = true;
        foreach (WpfComboBoxItem item in ThemeCombo.Items)
        {
            if ((string?)item.Tag == ThemeService.SelectedTheme) { ThemeCombo.SelectedItem = item; break; }
        }
        // With no item matching the stored theme, the first item is used.
        if (ThemeCombo.SelectedItem == null) ThemeCombo.SelectedIndex = 0;
        UseCustomCssCheck.IsChecked = ThemeService.UseCustomCss;
        // An empty custom CSS shows a starter comment. SaveCss_Click saves whatever the box holds,
        // including this text.
        CustomCssBox.Text = string.IsNullOrEmpty(ThemeService.CustomCss)
            ? "/* Custom CSS for Markdly preview\n   Paste anything. Selectors match the rendered HTML inside the body.\n   Examples:\n\n   body { max-width: 720px; }\n   h1 { color: #c0392b; }\n   pre { background: #0b1020; color: #e3e9ff; }\n*/"
            : ThemeService.CustomCss;
        CssPathText.Text = ThemeService.CustomCssPath;
        _loadingThemes = false;
    }

    private bool _loadingThemes;
    private bool _loadingSnippet;

    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingThemes) return;
        if (ThemeCombo.SelectedItem is WpfComboBoxItem item && item.Tag is string tag)
        {
            ThemeService.SelectedTheme = tag;
            RefreshPreview();
            // An empty tag is tracked as "none".
            AnalyticsService.Track("preview_theme_changed", new Dictionary<string, object?> { ["theme"] = string.IsNullOrEmpty(tag) ? "none" : tag });
        }
    }

    private void UseCustomCss_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingThemes) return;
        ThemeService.UseCustomCss = UseCustomCssCheck.IsChecked == true;
        RefreshPreview();
    }

    private void CustomCss_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingThemes) return;
        // Only the in-memory CSS is updated while typing. SaveCss_Click persists it and refreshes
        // the preview.
        ThemeService.CustomCss = CustomCssBox.Text;
    }

    private void SaveCss_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.CustomCss = CustomCssBox.Text;
        ThemeService.SaveCustomCss();
        RefreshPreview();
        StatusFlash("Custom CSS applied.");
        AnalyticsService.Track("custom_css_applied");
    }

    /// <summary>
    /// The box is saved first, so the opened file matches what is on screen. OpenUrl hands the file
    /// path to the shell.
    /// </summary>
    private void RevealCss_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.CustomCss = CustomCssBox.Text;
        ThemeService.SaveCustomCss();
        OpenUrl(ThemeService.CustomCssPath, "RevealCss");
    }

    /// <summary>
    /// Both helpers do nothing unless the owner is the MainWindow.
    /// </summary>
    private void RefreshPreview()
    {
        if (Owner is global::Markdly.MainWindow main) main.RefreshPreviewExternally();
    }

    private void StatusFlash(string message)
    {
        if (Owner is global::Markdly.MainWindow main) main.SetStatus(message);
    }

    // ---------------- About tab ----------------

    private void OpenHub_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/markdly", "OpenHub");
    /// <summary>
    /// Each About link opens its page in the system's default handler through OpenUrl.
    /// </summary>
    private void OpenSupport_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/contact?app=markdly&platform=windows", "OpenSupport");
    private void OpenReportIssue_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/contact?app=markdly&platform=windows&topic=bug", "OpenReportIssue");
    private void OpenPrivacy_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/privacy/markdly", "OpenPrivacy");
    private void OpenTerms_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/terms/markdly", "OpenTerms");

    private DiagnosticUploader? _diagnosticUploader;

    /// <summary>
    /// The uploader is created on first use and kept for the window's lifetime. Its
    /// diagnosticsEnabled delegate reads the setting at call time. The analytics delegate ignores
    /// properties that are not a dictionary and drops null values, so {a: 1, b: null} is tracked as
    /// {a: 1}.
    /// </summary>
    private DiagnosticUploader GetDiagnosticUploader() =>
        _diagnosticUploader ??= new DiagnosticUploader(
            basAccessor: () => DiagnosticUploaderFactory.ResolveBasAsync(),
            statsProvider: DiagnosticUploaderFactory.CurrentStats,
            diagnosticsEnabled: () => Settings.DiagnosticsEnabled,
            analyticsTrack: (name, props) =>
            {
                if (props is IDictionary<string, object?> dict)
                {
                    AnalyticsService.Track(name, dict.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value));
                }
            });

    /// <summary>
    /// The send button is shown only when signed in. Otherwise the signed-out hint takes its place.
    /// </summary>
    private void UpdateDiagnosticsButtonVisibility()
    {
        var signedIn = Settings.IsSignedIn;
        SendDiagnosticReportButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsSignedOutHint.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DiagnosticsEnabled_Toggled(object sender, RoutedEventArgs e)
    {
        Settings.DiagnosticsEnabled = DiagnosticsEnabledCheck.IsChecked == true;
        Settings.Save();
    }

    /// <summary>
    /// With no current consent object, the controls keep their markup defaults. Dispatcher.Invoke
    /// updates them on the UI thread whichever thread the await resumes on.
    /// </summary>
    private async Task InitErrorTelemetryToggleAsync()
    {
        try
        {
            var consent = ErrorReportConsent.Current;
            if (consent is null) return;
            var setting = await ErrorReportChoice.ReadAsync(consent);
            Dispatcher.Invoke(() => ShowErrorReportSetting(setting));
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("diagnostics", "Reading the error-report choice failed.", ex);
        }
    }

    /// <summary>
    /// The checkbox is on only for the On setting. The choose-again prompt, with its two answer
    /// buttons, is shown only for ChooseAgain, and the opt-out confirmation note is always hidden
    /// here.
    /// </summary>
    private void ShowErrorReportSetting(ErrorReportSetting setting)
    {
        ErrorTelemetryToggle.IsChecked = setting == ErrorReportSetting.On;
        ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
        ErrorTelemetryChooseAgainText.Text = "We couldn't read your choice about error reports on this PC, so none are being sent. Should Markdly send anonymous error reports?";
        ErrorTelemetryChooseSendButton.Content = "Send reports";
        ErrorTelemetryChooseDontSendButton.Content = "Don't send";
        ErrorTelemetryChooseAgainNote.Visibility = setting == ErrorReportSetting.ChooseAgain
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void ErrorTelemetryChooseSend_Click(object sender, RoutedEventArgs e)
    {
        await RecordErrorReportAnswerAsync(ErrorReportAnswer.SendReports);
    }

    private async void ErrorTelemetryChooseDontSend_Click(object sender, RoutedEventArgs e)
    {
        await RecordErrorReportAnswerAsync(ErrorReportAnswer.DontSend);
    }

    /// <summary>
    /// After recording, the stored choice is read back even if recording failed, so the controls
    /// show what was actually kept.
    /// </summary>
    private async Task RecordErrorReportAnswerAsync(ErrorReportAnswer answer)
    {
        var consent = ErrorReportConsent.Current;
        if (consent is null) return;
        try
        {
            await ErrorReportChoice.RecordAsync(consent, answer);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("diagnostics", "Recording the error-report choice failed.", ex);
        }
        await InitErrorTelemetryToggleAsync();
    }

    /// <summary>
    /// With no shared client the method returns at once, leaving the checkbox as the user clicked
    /// it. On any failure the stored choice is read back to correct the checkbox.
    /// </summary>
    private async void ErrorTelemetryToggle_Click(object sender, RoutedEventArgs e)
    {
        var firehose = TaldaTo.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose is null) return;

        var wantOn = ErrorTelemetryToggle.IsChecked == true;
        // A direct toggle answers the choose-again prompt, so the prompt is hidden first.
        ErrorTelemetryChooseAgainNote.Visibility = Visibility.Collapsed;
        try
        {
            if (wantOn)
            {
                await firehose.Consent.EnableAsync(CancellationToken.None);
                ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
            }
            else
            {
                var result = await firehose.Consent.TryRequestOptOutAsync(CancellationToken.None);
                // ConfirmationRequired means the opt-out still needs a confirmation. The checkbox goes back on
                // and the Keep on / Turn off note is shown. ErrorTelemetryKeep_Click or
                // ErrorTelemetryTurnOff_Click settle it and then re-read the stored choice.
                if (result == TaldaTo.Diagnostics.ConsentToggleResult.ConfirmationRequired)
                {
                    ErrorTelemetryToggle.IsChecked = true;
                    ErrorTelemetryOptOutNote.Visibility = Visibility.Visible;
                    return;
                }
                ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("diagnostics", "ErrorTelemetryToggle_Click failed.", ex);
            await InitErrorTelemetryToggleAsync();
        }
    }

    /// <summary>
    /// Both confirmation buttons settle a pending opt-out, then read the stored choice back to
    /// redraw the toggle and notes.
    /// </summary>
    private async void ErrorTelemetryKeep_Click(object sender, RoutedEventArgs e)
    {
        var firehose = TaldaTo.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose is not null)
        {
            try { await firehose.Consent.KeepEnabledAsync(CancellationToken.None); }
            catch (Exception ex) { MarkdlyDiagnosticLog.Warn("diagnostics", "Keeping error reports on failed.", ex); }
        }
        await InitErrorTelemetryToggleAsync();
    }

    private async void ErrorTelemetryTurnOff_Click(object sender, RoutedEventArgs e)
    {
        var firehose = TaldaTo.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose is not null)
        {
            try { await firehose.Consent.ConfirmOptOutAsync(CancellationToken.None); }
            catch (Exception ex) { MarkdlyDiagnosticLog.Warn("diagnostics", "Turning error reports off failed.", ex); }
        }
        await InitErrorTelemetryToggleAsync();
    }

    private void VerboseDiagnostics_Toggled(object sender, RoutedEventArgs e)
    {
        var enabled = VerboseDiagnosticsCheck.IsChecked == true;
        Settings.VerboseDiagnosticsEnabled = enabled;
        // The enable time is stored while verbose logging is on and cleared when it is turned off.
        // SetVerbose applies the change to the running log at once.
        Settings.VerboseDiagnosticsEnabledAt = enabled ? DateTimeOffset.UtcNow : null;
        Settings.Save();
        MarkdlyDiagnosticLog.SetVerbose(enabled);
    }

    /// <summary>
    /// The finally block re-enables the button even when the check throws.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            await ((App)System.Windows.Application.Current).CheckForUpdatesInteractiveAsync();
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Marks the beta choice as decided and saves before anything else. It then rebuilds the update
    /// provider so the new channel takes effect and runs an interactive check. Any failure in that
    /// last step is swallowed.
    /// </summary>
    private async void BetaUpdatesEnabled_Toggled(object sender, RoutedEventArgs e)
    {
        var enabled = BetaUpdatesCheck.IsChecked == true;
        Settings.BetaUpdatesEnabled = enabled;
        Settings.BetaUpdatesDecided = true;
        Settings.Save();
        AnalyticsService.Track("beta_updates_setting_changed", new Dictionary<string, object?> { ["enabled"] = enabled });
        try
        {
            var app = (App)System.Windows.Application.Current;
            var provider = app.RecreateUpdateProvider();
            await provider.CheckInteractiveAsync();
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    /// <summary>
    /// Requires sign-in, then disables the button and shows "Sending…" during the upload. Each
    /// result is shown only if the window is still loaded and visible, since it may close during
    /// the await.
    /// </summary>
    private async void SendDiagnosticReport_Click(object sender, RoutedEventArgs e)
    {
        if (!Settings.IsSignedIn)
        {
            ShowDiagnosticsError("Sign in to Markdly before sending a report.");
            return;
        }

        var originalContent = SendDiagnosticReportButton.Content;
        SendDiagnosticReportButton.IsEnabled = false;
        SendDiagnosticReportButton.Content = "Sending…";

        try
        {
            var code = await GetDiagnosticUploader().UploadManualAsync();
            // A blank short code is logged and shown as an unexpected-response error, not as
            // success.
            if (string.IsNullOrWhiteSpace(code))
            {
                MarkdlyDiagnosticLog.Warn("diagnostics", "Diagnostic report sent but server returned no short_code.");
                if (IsSettingsStillVisible())
                {
                    ShowDiagnosticsError("The diagnostics server returned an unexpected response.");
                }
                return;
            }

            MarkdlyDiagnosticLog.Info("diagnostics", $"Diagnostic report sent. code={code}");
            if (IsSettingsStillVisible())
            {
                ShowDiagnosticsSuccess(code);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("diagnostics", "Manual diagnostic report failed.", ex);
            if (IsSettingsStillVisible())
            {
                // A blank exception message is passed as null to the error dialog.
                ShowDiagnosticsError(string.IsNullOrWhiteSpace(ex.Message) ? null : ex.Message);
            }
        }
        finally
        {
            if (IsSettingsStillVisible())
            {
                SendDiagnosticReportButton.IsEnabled = true;
                SendDiagnosticReportButton.Content = originalContent;
            }
        }
    }

    /// <summary>
    /// Becomes false once the window is closed or hidden, so late results never open dialogs or
    /// touch controls.
    /// </summary>
    private bool IsSettingsStillVisible()
    {
        return IsLoaded && IsVisible;
    }

    /// <summary>
    /// Both dialogs are modal and owned by this window.
    /// </summary>
    private void ShowDiagnosticsSuccess(string code)
    {
        var dialog = DiagnosticDialog.Success(this, code);
        dialog.ShowDialog();
    }

    private void ShowDiagnosticsError(string? serverError)
    {
        var dialog = DiagnosticDialog.Error(this, serverError);
        dialog.ShowDialog();

        // Retry runs the whole send flow again through the click handler, including its sign-in
        // check.
        if (dialog.Outcome == DiagnosticDialog.DialogOutcome.Retry)
        {
            SendDiagnosticReport_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Shell execution passes the address or file path to the operating system's default handler.
    /// Any failure to start it is swallowed.
    /// </summary>
    private static void OpenUrl(string url, string caller)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { /* nothing to do */ }
    }
}
