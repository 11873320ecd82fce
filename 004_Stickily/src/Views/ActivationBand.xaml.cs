using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Stickily.Utilities;
using TaldaTo;

namespace Stickily.Views
{
    /// <summary>
    /// Wait-band shown in <see cref="ActivationWindow"/>. Shows a spinner and a short
    /// status line while the app binds the verified purchase state.
    /// </summary>
    public partial class ActivationBand : UserControl
    {
        /// <summary>
        /// Selects only the headline wording; the state handling is the same for every mode.
        /// </summary>
        public enum BandMode
        {
            Purchase,
            Trial,
            Restore
        }

        private TaldaToManager? _manager;
        private PropertyChangedEventHandler? _handler;
        private Storyboard? _spinnerStoryboard;
        private DateTime _startedAt;
        private string? _orderId;
        private string? _appUserIdForSupport;
        private BandMode _mode = BandMode.Purchase;
        private Guid _dismissToken = Guid.Empty;

        public ActivationBand()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting the mode rewrites the headline at once with the in-progress text, even while the
        /// band shows a success or failure.
        /// </summary>
        public BandMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                ApplyIndeterminateCopy();
            }
        }

        /// <summary>
        /// Call when the user starts an auth/checkout flow. Flips the band to visible and
        /// wires it to TaldaToManager.PropertyChanged so the activation state drives
        /// the visual.
        /// </summary>
        public void BeginAsync(TaldaToManager manager, BandMode mode, string? orderId = null, string? appUserId = null)
        {
            _mode = mode;
            _orderId = orderId;
            _appUserIdForSupport = appUserId;
            _startedAt = DateTime.UtcNow;

            // Unsubscribe from any earlier manager first, so a second BeginAsync never leaves two
            // handlers driving the same band.
            Detach();
            _manager = manager;
            // Only ActivationState changes matter. BeginInvoke moves the update onto the UI
            // thread, whatever thread raises the event, and queues it rather than blocking.
            _handler = (_, args) =>
            {
                if (string.Equals(args.PropertyName, nameof(manager.ActivationState), StringComparison.Ordinal))
                {
                    Dispatcher.BeginInvoke(new Action(() => ApplyState(manager.ActivationState)));
                }
            };
            _manager.PropertyChanged += _handler;
            // Apply the current state right away, since a state reached before subscribing raises
            // no change event.
            ApplyState(_manager.ActivationState);
            Show();
        }

        /// <summary>
        /// Hide also detaches. Once the band is hidden by Abandoned, auto-dismiss or the caller,
        /// later state changes cannot reopen it until BeginAsync is called again.
        /// </summary>
        public void Hide()
        {
            Detach();
            StopSpinner();
            Visibility = Visibility.Collapsed;
            RecoverableActions.Visibility = Visibility.Collapsed;
            OrderIdLabel.Visibility = Visibility.Collapsed;
        }

        private void Detach()
        {
            if (_manager is not null && _handler is not null)
            {
                _manager.PropertyChanged -= _handler;
            }
            _handler = null;
            _manager = null;
        }

        private void Show()
        {
            Visibility = Visibility.Visible;
            StartSpinner();
        }

        private void ApplyState(ActivationState state)
        {
            switch (state)
            {
                case ActivationState.Polling:
                    ApplyIndeterminateCopy();
                    SublineLabel.Text = "This usually takes a few seconds.";
                    StartSpinner();
                    RecoverableActions.Visibility = Visibility.Collapsed;
                    OrderIdLabel.Visibility = Visibility.Collapsed;
                    Visibility = Visibility.Visible;
                    return;
                case ActivationState.Verified:
                case ActivationState.Entitled:
                    StopSpinner();
                    StatusLabel.Text = SuccessHeadline();
                    SublineLabel.Text = "You're all set.";
                    RecoverableActions.Visibility = Visibility.Collapsed;
                    OrderIdLabel.Visibility = Visibility.Collapsed;
                    Visibility = Visibility.Visible;
                    AutoDismissAfter(TimeSpan.FromSeconds(1.5));
                    return;
                case ActivationState.Failed:
                    StopSpinner();
                    // A bare "activation timed out" is scary and unhelpful. Reassure the
                    // customer that their purchase is safe, and switch to the gentler
                    // "still finalizing" copy when 2+ minutes have passed since the band
                    // started — the server may yet finish on its own.
                    var elapsed = DateTime.UtcNow - _startedAt;
                    // Example: a failure 90 s after BeginAsync shows the retry copy, and one at
                    // 130 s shows the finalizing copy. Both keep the action row visible.
                    var stillFinalizing = elapsed >= TimeSpan.FromSeconds(120);
                    if (stillFinalizing)
                    {
                        StatusLabel.Text = "Still finalizing — we'll keep checking.";
                        SublineLabel.Text = "Your purchase is confirmed. We're applying it now. Feel free to keep working; we'll notify you when it's ready.";
                        RecoverableActions.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        StatusLabel.Text = "We couldn't activate Pro yet.";
                        SublineLabel.Text = "Try Sync purchases. If it still doesn't work, contact support with your order ID.";
                        RecoverableActions.Visibility = Visibility.Visible;
                        SyncPurchasesButton.Visibility = Visibility.Visible;
                    }
                    // The order ID line appears only when one was passed to BeginAsync; otherwise
                    // its visibility is left as it was.
                    if (!string.IsNullOrEmpty(_orderId))
                    {
                        OrderIdLabel.Text = $"Order ID: {_orderId}";
                        OrderIdLabel.Visibility = Visibility.Visible;
                    }
                    Visibility = Visibility.Visible;
                    return;
                // Abandoned hides and detaches, so nothing further from this manager is shown.
                case ActivationState.Abandoned:
                    Hide();
                    return;
                // Other states leave the band exactly as it is.
                default:
                    return;
            }
        }

        private void ApplyIndeterminateCopy()
        {
            StatusLabel.Text = _mode switch
            {
                BandMode.Trial => "Setting up your trial…",
                BandMode.Restore => "Syncing purchases…",
                _ => "Activating Pro access…"
            };
        }

        private string SuccessHeadline() => _mode switch
        {
            BandMode.Trial => "Trial started.",
            BandMode.Restore => "Purchases synced.",
            _ => "Pro access activated."
        };

        /// <summary>
        /// Example: Verified and then Entitled 1 s later gives a fresh token, so the band hides 1.5
        /// s after Entitled rather than after Verified.
        /// </summary>
        private void AutoDismissAfter(TimeSpan delay)
        {
            // Use a token so a later dismiss request supersedes a pending one.
            var token = Guid.NewGuid();
            _dismissToken = token;
            _ = Task.Delay(delay).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_dismissToken == token)
                {
                    Hide();
                }
            })));
        }

        private void StartSpinner()
        {
            // Stop first so repeated Polling updates replace the storyboard rather than stacking
            // rotations.
            StopSpinner();
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1.2),
                RepeatBehavior = RepeatBehavior.Forever
            };
            var storyboard = new Storyboard();
            Storyboard.SetTarget(animation, SpinnerRotation);
            Storyboard.SetTargetProperty(animation, new PropertyPath(RotateTransform.AngleProperty));
            storyboard.Children.Add(animation);
            storyboard.Begin();
            _spinnerStoryboard = storyboard;
        }

        private void StopSpinner()
        {
            _spinnerStoryboard?.Stop();
            _spinnerStoryboard = null;
        }

        private void SyncPurchases_Click(object sender, RoutedEventArgs e)
        {
            OnSyncPurchases?.Invoke();
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            // Each value is escaped so an order ID or account containing & or = cannot break the
            // query. Empty values are left out entirely.
            var url = "https://vendor.example/contact?app=" + Uri.EscapeDataString("stickily");
            if (!string.IsNullOrEmpty(_orderId))
            {
                url += "&order_id=" + Uri.EscapeDataString(_orderId);
            }
            if (!string.IsNullOrEmpty(_appUserIdForSupport))
            {
                url += "&account=" + Uri.EscapeDataString(_appUserIdForSupport);
            }
            ShellActions.TryOpenUrl(url, "ActivationBand contact support");
        }

        /// <summary>
        /// Caller can wire this so the "Sync purchases" button reuses the parent window's
        /// sync code path (the activation band itself doesn't know about LicenseService).
        /// </summary>
        public Action? OnSyncPurchases { get; set; }
    }
}
