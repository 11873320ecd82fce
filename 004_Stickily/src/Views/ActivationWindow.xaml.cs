using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using TaldaTo;

namespace Stickily.Views
{
    public partial class ActivationWindow : Window
    {
        private readonly AppSettings _settings;
        private readonly LicenseService _licenseService;
        private readonly DeviceService _deviceService;
        private readonly string _source;
        private bool _busy;
        private string? _lastOrderId;
        /// <summary>How long a checkout's activation is polled for, as the GTK checkout waits.</summary>
        private static readonly TimeSpan ActivationWait = TimeSpan.FromMinutes(2);
        private readonly CancellationTokenSource _closing = new();

        public ActivationWindow(AppSettings settings, LicenseService licenseService, DeviceService deviceService, string source = "tray")
        {
            _settings = settings;
            _licenseService = licenseService;
            _deviceService = deviceService;
            _source = source;

            InitializeComponent();
            ProviderButtons.ProviderStyle = GalviRex.LanvabexProviderButtonStyle.Light(
                Color.FromRgb(255, 217, 61));
            // The band's Sync purchases button reuses the window's restore path, including its
            // sign-in step and busy guard. The returned task is not awaited.
            ActivationBand.OnSyncPurchases = () => _ = Restore_ClickAsync();
            // Closing the window leaves a running activation poll.
            Closed += (_, _) => _closing.Cancel();
            RefreshState();

            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    ShellActions.TryBeginDragMove(this, "ActivationWindow drag move");
                }
            };

            Analytics.Track(_licenseService.AnalyticsId(), "paywall_viewed", new System.Collections.Generic.Dictionary<string, object?> { ["source"] = _source });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            await RunBusyAsync("Opening browser...", "Sync purchases", async () =>
            {
                var result = await _licenseService.SignInAsync(_source);
                ShowResult(result, "Signed in.");
                if (result.Type == AccountActionResultType.Success)
                {
                    await MaybeShowWelcomeAsync();
                }
                RefreshState();
            });
        }

        private async void ProviderButtons_ProviderTapped(object? sender, TaldaTo.OAuthClient.ProviderHint provider)
        {
            await RunBusyAsync("Opening browser...", "Sync purchases", async () =>
            {
                var result = await _licenseService.SignInAsync(_source, default, provider);
                ShowResult(result, "Signed in.");
                if (result.Type == AccountActionResultType.Success)
                {
                    await MaybeShowWelcomeAsync();
                }
                RefreshState();
            });
        }

        private async void Trial_Click(object sender, RoutedEventArgs e)
        {
            await RunAuthenticatedActionAsync("Setting up your trial…", "Start 14-day Pro trial", ActivationBand.BandMode.Trial, () => _licenseService.StartTrialAsync(_source));
        }

        private async void Buy_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseService.IsPro)
            {
                ShellActions.TryOpenUrl("https://vendor.example/stickily#pricing", "ActivationWindow plan page");
                return;
            }

            await RunAuthenticatedActionAsync("Activating Pro access…", "Subscribe on the web", ActivationBand.BandMode.Purchase, () => _licenseService.StartCheckoutAsync(_source));
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            await Restore_ClickAsync();
        }

        private async Task Restore_ClickAsync()
        {
            await RunAuthenticatedActionAsync("Syncing purchases…", "Sync purchases", ActivationBand.BandMode.Restore, () => _licenseService.RestorePurchasesAsync(_source));
        }

        /// <summary>
        /// Shared path for trial, checkout and restore: sign in first if needed, then show the band
        /// and run the action under the busy guard. A failed or cancelled sign-in stops here and
        /// shows its message.
        /// </summary>
        private async Task RunAuthenticatedActionAsync(string busyText, string restoreText, ActivationBand.BandMode mode, Func<Task<AccountActionResult>> action)
        {
            if (!_licenseService.IsAuthenticated)
            {
                var signInResult = await RunAccountSignInBeforeActionAsync();
                if (signInResult.Type != AccountActionResultType.Success)
                {
                    ShowResult(signInResult, "Signed in.");
                    return;
                }
                await MaybeShowWelcomeAsync();
            }

            // Without an account observer the action still runs, just without the activation band.
            var manager = ((App)Application.Current).TaldaToObserver?.Manager;
            if (manager is not null)
            {
                // The band starts before the action so its spinner covers the whole browser
                // round-trip.
                ActivationBand.BeginAsync(manager, mode, appUserId: _licenseService.TaldaToId);
            }

            await RunBusyAsync(busyText, restoreText, async () =>
            {
                var result = await action();
                ShowResult(result, "Done.");
                _lastOrderId = result.Url;
                RefreshState();
                if (manager is not null)
                {
                    ActivationBand.Finish(await PollActivationAsync(manager, mode, result));
                    RefreshState();
                }
            });
        }

        /// <summary>
        /// Where the action's activation ends. A trial or a sync has already read access again, so its own result
        /// decides: Pro is Entitled, anything else Failed. A checkout opened in the browser is polled until the
        /// service activates Pro (Entitled) or the wait runs out (Failed); closing the window leaves it (Abandoned).
        /// </summary>
        private async Task<ActivationState> PollActivationAsync(TaldaToManager manager, ActivationBand.BandMode mode, AccountActionResult result)
        {
            if (result.Type == AccountActionResultType.Cancelled) return ActivationState.Abandoned;
            if (result.Type == AccountActionResultType.Success && result.IsPro) return ActivationState.Entitled;
            if (result.Type != AccountActionResultType.Success || mode != ActivationBand.BandMode.Purchase || result.Url is null)
            {
                return ActivationState.Failed;
            }
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            wait.CancelAfter(ActivationWait);
            try
            {
                if (await manager.WaitForActivationAsync(Constants.ProEntitlementIds[0], wait.Token))
                {
                    return ActivationState.Entitled;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                StickilyLog.Warn("activation", "WaitForActivationAsync failed; the band offers Sync purchases", ex);
                return ActivationState.Failed;
            }
            return _closing.IsCancellationRequested ? ActivationState.Abandoned : ActivationState.Failed;
        }

        /// <summary>
        /// Busy must be cleared in finally. RunBusyAsync returns without acting while _busy is set,
        /// so leaving it true would silently drop the action that follows sign-in.
        /// </summary>
        private async Task<AccountActionResult> RunAccountSignInBeforeActionAsync()
        {
            SetBusy(true, "Opening browser...");
            try
            {
                return await _licenseService.SignInAsync(_source);
            }
            finally
            {
                SetBusy(false, "Sync purchases");
                RefreshState();
            }
        }

        /// <summary>
        /// A click while another action runs is ignored, not queued.
        /// </summary>
        private async Task RunBusyAsync(string busyText, string restoreText, Func<Task> action)
        {
            if (_busy)
            {
                return;
            }

            SetBusy(true, busyText);
            try
            {
                await action();
            }
            finally
            {
                SetBusy(false, restoreText);
            }
        }

        /// <summary>
        /// signInText is shown only while busy; on release the label follows the auth state
        /// instead.
        /// </summary>
        private void SetBusy(bool busy, string signInText)
        {
            _busy = busy;
            SignInButton.IsEnabled = !busy;
            TrialButton.IsEnabled = !busy;
            BuyButton.IsEnabled = !busy;
            RestoreButton.IsEnabled = !busy;
            ProviderButtons.IsBusy = busy;
            SignInButton.Content = busy
                ? signInText
                : _licenseService.IsAuthenticated ? "Signed in" : "Sync purchases";
        }

        /// <summary>
        /// Shown at most once: the flag is saved when the welcome window closes, however it is
        /// closed.
        /// </summary>
        private async Task MaybeShowWelcomeAsync()
        {
            if (_settings.HasSeenWelcomeScreen)
            {
                return;
            }
            if (!_licenseService.IsAuthenticated)
            {
                return;
            }
            var window = new WelcomeWindow(_licenseService, _deviceService)
            {
                Owner = this
            };
            // The window is modeless, so completion is signalled from Closed to let callers await
            // it.
            var tcs = new TaskCompletionSource<bool>();
            window.Closed += (_, _) =>
            {
                _settings.HasSeenWelcomeScreen = true;
                _settings.Save();
                tcs.TrySetResult(true);
            };
            window.Show();
            await tcs.Task;
        }

        private void RefreshState()
        {
            var authed = _licenseService.IsAuthenticated;
            ProviderButtons.Visibility = authed ? Visibility.Collapsed : Visibility.Visible;
            PickerSubtitle.Visibility = authed ? Visibility.Collapsed : Visibility.Visible;
            SignInButton.Visibility = authed ? Visibility.Visible : Visibility.Collapsed;
            if (_licenseService.IsPro)
            {
                HeaderSubText.Text = "Your Pro access is active on this PC.";
                SignInButton.Content = "Signed in";
                SignInButton.IsEnabled = false;
                TrialButton.Visibility = Visibility.Collapsed;
                TrialSubtitle.Visibility = Visibility.Collapsed;
                BuyButton.Content = "Open plan page";
            }
            else if (authed)
            {
                HeaderSubText.Text = "You're signed in on the free synced plan.";
                SignInButton.Content = "Sync purchases";
                // Respects _busy so a refresh in the middle of an action does not re-enable the
                // button.
                SignInButton.IsEnabled = !_busy;
                TrialButton.Visibility = Visibility.Visible;
                TrialSubtitle.Visibility = Visibility.Visible;
                BuyButton.Content = "Subscribe on the web";
            }
            else
            {
                HeaderSubText.Text = "Sign in for your free synced Sticki. Pro adds unlimited Stickis and 10 GB.";
                TrialButton.Visibility = Visibility.Visible;
                TrialSubtitle.Visibility = Visibility.Visible;
                BuyButton.Content = "Subscribe on the web";
            }
        }

        private void ShowResult(AccountActionResult result, string successFallback)
        {
            // A null message falls back to the caller's text; an empty one hides the status line.
            var message = result.Message ?? successFallback;
            var isError = result.Type != AccountActionResultType.Success;
            ApplyStatus(message, isError);
        }

        private void ApplyStatus(string? message, bool isError)
        {
            if (string.IsNullOrEmpty(message))
            {
                StatusMessage.Visibility = Visibility.Collapsed;
                return;
            }
            StatusMessage.Text = message;
            StatusMessage.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(194, 65, 12))
                : new SolidColorBrush(Color.FromRgb(21, 128, 61));
            StatusMessage.Visibility = Visibility.Visible;
        }
    }
}
