/*
 * Builds the paid-offer screen as a WPF control: a scrolling dock with an account line, the
 * three-slot offer grid and footer buttons, all under an activation overlay in one Grid. A slot
 * click starts a checkout through the license service. Unless that checkout already reports Pro,
 * it starts a background wait on the entitlement manager. A standing EntitlementsChanged
 * subscription can also report activation. These paths and Sync purchases all end in
 * RaiseEntitled, which fires Entitled at most once. _isWorking keeps purchase, sync and sign-out
 * from overlapping, and _activationCts lets a new poll, continue-in-background, sign-out or
 * Teardown cancel the running wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using TaldaTo;
using TaldaTo.Offer;
using GalviRex;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Views;

/// <summary>
/// Sticki.ly's full offer screen: the cream surface over the
/// three-slot <see cref="LanvabexOfferGrid"/>, with the
/// <see cref="LanvabexActivationOverlay"/> covering the surface while a
/// slot purchase finishes.
/// </summary>
public sealed class OfferPanel : UserControl
{
  private static readonly Brush Cream = StickiTheme.CreamBrush;
  // Ink tokens (#1C1917 / #78716C).
  private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0x1C, 0x19, 0x17));
  private static readonly Brush TextMuted = new SolidColorBrush(Color.FromRgb(0x78, 0x71, 0x6C));

  private readonly LicenseService _licenseService;
  private readonly PayFirstOnboardingState _state;
  private readonly string _source;

  private readonly LanvabexActivationOverlay _activationOverlay;
  private readonly LanvabexOfferGrid _offerGrid;
  private readonly Button _syncButton;
  private readonly Button _signOutButton;
  private readonly TextBlock _statusText;
  /// <summary>
  /// Per-slot copy taken from the built-in offer cards; it feeds the grid and the one slot_viewed
  /// event per slot in OnLoaded.
  /// </summary>
  private readonly IReadOnlyList<OfferSlotCopy> _slots;

  /// <summary>
  /// Loaded can fire again when the control is re-parented, so this keeps paywall analytics and the
  /// pending-purchase poll to the first load.
  /// </summary>
  private bool _didRunLoaded;
  /// <summary>
  /// Shared busy latch for purchase, sync and sign-out; each entry point returns early while it is
  /// set.
  /// </summary>
  private bool _isWorking;
  /// <summary>
  /// Stays true once a checkout has opened, so OnHostActivated restarts polling each time the host
  /// regains focus, even after continue-in-background.
  /// </summary>
  private bool _checkoutOpened;
  /// <summary>
  /// Latch that lets the poll, the EntitlementsChanged handler and Sync purchases all report Pro
  /// while Entitled and purchase_completed happen once.
  /// </summary>
  private bool _entitledRaised;
  private CancellationTokenSource? _activationCts;
  private TaldaToManager? _manager;
  /// <summary>
  /// The delegate instance is kept so Teardown can unsubscribe exactly what was added.
  /// </summary>
  private EventHandler<EntitlementsChangedEventArgs>? _entitlementsChangedHandler;

  public event Action? Entitled;

  /// <summary>
  /// Raised after Sign out completes so a window host can decide what to do next.
  /// </summary>
  public event Action? SignedOut;

  /// <summary>
  /// Freezing makes the shared static brushes unmodifiable and usable from any thread.
  /// </summary>
  static OfferPanel()
  {
    TextBrush.Freeze();
    TextMuted.Freeze();
  }

  public OfferPanel(
      AppSettings settings,
      LicenseService licenseService,
      PayFirstOnboardingState state,
      string source)
  {
    _licenseService = licenseService;
    _state = state;
    _source = source;

    Background = Cream;
    AutomationProperties.SetAutomationId(this, "OfferPanel");

    _slots = OfferCardSet.Copies(StickilyOffers.BuiltinScreens().Cards);

    _offerGrid = new LanvabexOfferGrid
    {
      Slots = _slots,
      Theme = OfferTheme.For("stickily"),
      Eyebrow = "Sticki.ly · Synced Sticky Notes",
      Headline = "How do you want Sticki.ly?",
      Subhead = "Start a 7-day free trial to unlock everything, on every platform.",
    };
    // The grid raises this per card; the handler routes the chosen slot into its own checkout.
    _offerGrid.SlotPurchaseRequested += OnSlotPurchaseRequested;

    _activationOverlay = new LanvabexActivationOverlay
    {
      Theme = OfferTheme.For("stickily"),
      SurfaceTheme = new LanvabexSurfaceTheme
      {
        CardSurface = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
        Foreground = TextBrush,
        Muted = TextMuted,
      },
    };
    _activationOverlay.ContinueInBackgroundRequested += OnContinueInBackground;

    // Transparent ghost chrome.
    var otherAccountButton = new Button
    {
      Content = "Already have it? Sync purchases",
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      Foreground = TextBrush,
      FontWeight = FontWeights.SemiBold,
      FontSize = 12,
      Padding = new Thickness(14, 6, 14, 6),
      Cursor = System.Windows.Input.Cursors.Hand,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };
    _syncButton = otherAccountButton;
    // Click handlers are void, so the async work is awaited inside the lambda; SyncPurchasesAsync
    // catches its own failures.
    _syncButton.Click += async (_, _) => await SyncPurchasesAsync();

    var signOutButton = new Button
    {
      Content = "Sign in with another account",
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      Foreground = TextMuted,
      FontWeight = FontWeights.SemiBold,
      FontSize = 12,
      Padding = new Thickness(14, 6, 14, 6),
      Cursor = System.Windows.Input.Cursors.Hand,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };
    _signOutButton = signOutButton;
    _signOutButton.Click += async (_, _) => await SignOutFromOfferAsync();

    _statusText = new TextBlock
    {
      FontSize = 12,
      Foreground = TextMuted,
      TextAlignment = System.Windows.TextAlignment.Center,
      TextWrapping = TextWrapping.Wrap,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      Margin = new Thickness(12, 2, 12, 0),
    };

    Content = BuildContent();
    Loaded += OnLoaded;

    // The manager can be absent; then there is no push subscription and StartActivationPoll looks
    // it up again each time it runs.
    _manager = ((App)Application.Current).TaldaToObserver?.Manager;
    if (_manager is not null)
    {
      // Only a change that turns premium on matters. BeginInvoke moves the work onto the UI thread
      // because OnProActivated touches the overlay. The slot comes from the stored pending choice.
      _entitlementsChangedHandler = (_, args) =>
      {
        if (!args.IsPremiumActive)
        {
          return;
        }

        Dispatcher.BeginInvoke(() => OnProActivated(ResolvePendingSlot()));
      };
      _manager.EntitlementsChanged += _entitlementsChangedHandler;
    }
  }

  /// <summary>
  /// Runs the same activation poll that clicking a buy card starts, when a checkout
  /// was opened or a purchase is pending. No-op when Pro is already on or while an
  /// attempt is still in flight.
  /// </summary>
  public void OnHostActivated()
  {
    if (_isWorking)
    {
      return;
    }

    if (_licenseService.IsPro)
    {
      return;
    }

    // Without an opened checkout or a pending purchase there is nothing to wait for.
    if (!_checkoutOpened && !_state.HasPendingPurchase)
    {
      return;
    }

    StartActivationPoll();
  }

  /// <summary>
  /// Shows the activation overlay without a checkout.
  /// </summary>
  internal void VerifyShowActivationOverlay()
  {
    _activationOverlay.Header = "Activating Pro access…";
    _activationOverlay.Detail = "Finish your purchase in your browser. We'll unlock Sticki.ly automatically.";
    _activationOverlay.Show();
  }

  /// <summary>Stops delivery: unsubscribes from the observer and cancels any pending activation poll. Safe to call more than once.</summary>
  public void Teardown()
  {
    _activationOverlay.ContinueInBackgroundRequested -= OnContinueInBackground;
    // Nulling the handler makes a second Teardown skip the unsubscribe.
    if (_manager is not null && _entitlementsChangedHandler is not null)
    {
      _manager.EntitlementsChanged -= _entitlementsChangedHandler;
      _entitlementsChangedHandler = null;
    }

    try
    {
      // Any exception from Cancel is ignored so teardown still reaches Hide.
      _activationCts?.Cancel();
    }
    catch
    {
    }

    _activationOverlay.Hide();
  }

  private FrameworkElement BuildContent()
  {
    var root = new DockPanel { Background = Cream };

    var accountLine = new TextBlock
    {
      Text = $"Signed in as {_licenseService.AccountEmail ?? _licenseService.DisplayAccountId}",
      FontSize = 12,
      Foreground = TextMuted,
      VerticalAlignment = System.Windows.VerticalAlignment.Center,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    var topBar = new DockPanel
    {
      Margin = new Thickness(16, 12, 16, 0),
    };
    topBar.Children.Add(accountLine);
    DockPanel.SetDock(topBar, Dock.Top);
    root.Children.Add(topBar);

    var footer = new StackPanel
    {
      Margin = new Thickness(0),
    };
    footer.Children.Add(_syncButton);
    footer.Children.Add(_signOutButton);
    footer.Children.Add(_statusText);

    var footerBar = new Border
    {
      Background = Cream,
      Padding = new Thickness(12, 8, 12, 12),
      Child = footer,
    };
    DockPanel.SetDock(footerBar, Dock.Bottom);
    root.Children.Add(footerBar);

    // Added last so the DockPanel's default LastChildFill gives the grid all space between top bar
    // and footer.
    root.Children.Add(_offerGrid);

    var scroller = new ScrollViewer
    {
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
      CanContentScroll = false,
      Content = root,
    };
    // Themed scroll bar style, when the application provides one.
    if (Application.Current?.TryFindResource("StickilyScrollViewer") is System.Windows.Style scrollStyle)
    {
      scroller.Style = scrollStyle;
    }
    // Binding MinHeight to the viewport makes the dock at least as tall as the visible area, so
    // the footer sits at the bottom on tall windows and scrolls with content on short ones.
    root.SetBinding(FrameworkElement.MinHeightProperty, new Binding
    {
      Source = scroller,
      Path = new PropertyPath(nameof(ScrollViewer.ViewportHeight)),
      Mode = BindingMode.OneWay,
    });

    // Activation overlay lives in the same Grid as the scroller so it covers the panel.
    var hostSurface = new Grid();
    hostSurface.Children.Add(scroller);
    // Added after the scroller so it draws on top and blocks the cards while shown.
    hostSurface.Children.Add(_activationOverlay);
    return hostSurface;
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    if (_didRunLoaded)
    {
      return;
    }

    _didRunLoaded = true;
    Analytics.Track(_licenseService.AnalyticsId(), "paywall_shown", new Dictionary<string, object?>
    {
      ["app_slug"] = "stickily",
      ["app_type"] = "rva",
      ["slots_shown"] = 3,
      ["source"] = _source,
    });

    foreach (var slot in _slots)
    {
      Analytics.Track(_licenseService.AnalyticsId(), "slot_viewed", new Dictionary<string, object?>
      {
        ["app_slug"] = "stickily",
        ["slot"] = slot.Slot.WireValue(),
      });
    }

    // A purchase recorded in onboarding state, such as one left unfinished earlier, resumes its
    // confirmation wait as soon as the panel appears.
    if (_state.HasPendingPurchase)
    {
      StartActivationPoll();
    }
  }

  private async void OnSlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
  {
    if (_isWorking)
    {
      return;
    }

    // Set before any await so a second card click during the checkout handoff is dropped.
    _isWorking = true;

    SetStatus(string.Empty);
    // Marks the clicked card busy until the finally block clears it.
    _offerGrid.BusySlot = e.Slot;

    Analytics.Track(_licenseService.AnalyticsId(), "slot_selected", new Dictionary<string, object?>
    {
      ["app_slug"] = "stickily",
      ["slot"] = e.Slot.WireValue(),
    });

    try
    {
      _activationOverlay.Header = "Activating Pro access…";
      _activationOverlay.Detail = "Finish your purchase in your browser. We'll unlock Sticki.ly automatically.";
      // Show the overlay BEFORE awaiting the checkout handoff.
      _activationOverlay.Show();
      // Per-slot routing: each card buys its own product.
      var checkout = await _licenseService.StartCheckoutAsync(_source, e.Slot);
      // The license service may already report Pro, for example if the account owns it; then no
      // poll is started.
      if (checkout.IsPro)
      {
        OnProActivated(e.Slot);
        return;
      }

      SetStatus(checkout.Message ?? "Checkout opened in your browser. Return to Sticki.ly after payment finishes.");
      // The overlay and poll outlive this method: the finally block frees the buttons while the
      // background wait keeps running.
      _checkoutOpened = true;
      // Keep the just-shown overlay visible while confirmation polls.
      StartActivationPoll();
    }
    catch (Exception ex)
    {
      // On failure the overlay shown above is hidden again and no poll starts.
      StickilyLog.Warn("checkout", "OnSlotPurchaseRequested: StartCheckoutAsync failed", ex);
      _activationOverlay.Hide();
      SetStatus("We couldn't start your purchase. Try again.");
    }
    finally
    {
      _isWorking = false;
      _offerGrid.BusySlot = null;
    }
  }

  private void StartActivationPoll()
  {
    // Without a manager there is no poll and the overlay is left as it was.
    var manager = _manager ?? ((App)Application.Current).TaldaToObserver?.Manager;
    if (manager is null)
    {
      return;
    }

    try
    {
      // Any earlier wait is cancelled first so only the latest poll can report a result.
      _activationCts?.Cancel();
    }
    catch
    {
    }

    _activationCts = new CancellationTokenSource();
    var ct = _activationCts.Token;

    // Show the overlay if it is not already up.
    if (!_activationOverlay.IsBusy)
    {
      _activationOverlay.Header = "Activating Pro access…";
      _activationOverlay.Show();
    }

    _ = Task.Run(async () =>
        {
          bool entitled;
          try
          {
            // Waits only on the first Pro entitlement id; cancellation surfaces as
            // OperationCanceledException and ends silently.
            entitled = await manager.WaitForActivationAsync(Constants.ProEntitlementIds[0], ct).ConfigureAwait(false);
          }
          catch (OperationCanceledException)
          {
            return;
          }
          catch (Exception ex)
          {
            StickilyLog.Warn("activation", "WaitForActivationAsync failed; offer remains for Sync purchases", ex);
            await Dispatcher.BeginInvoke(OnActivationStillPending);
            return;
          }

          // A cancel that lands after the wait returns still drops the result, so a superseded
          // poll cannot hide the overlay or report Pro.
          if (ct.IsCancellationRequested)
          {
            return;
          }

          if (entitled)
          {
            await Dispatcher.BeginInvoke(() => OnProActivated(ResolvePendingSlot()));
            return;
          }

          // A wait that ends without entitlement hides the overlay and points the user at Sync
          // purchases.
          await Dispatcher.BeginInvoke(OnActivationStillPending);
        },
        ct);
  }

  private void OnContinueInBackground(object? sender, EventArgs e)
  {
    Analytics.Track(_licenseService.AnalyticsId(), "activation_overlay_cancelled",
        new Dictionary<string, object?>
        {
          ["mode"] = "purchase",
          ["app_slug"] = "stickily",
        });

    try
    {
      // Stops the wait; _checkoutOpened stays set, so the next host activation starts a fresh
      // poll.
      _activationCts?.Cancel();
    }
    catch
    {
    }

    _activationOverlay.Hide();
    SetStatus("No problem — finish checkout in your browser anytime, then tap \"Sync purchases.\" Sticki.ly unlocks automatically once your purchase lands.");
  }

  private void OnActivationStillPending()
  {
    _activationOverlay.Hide();
    SetStatus("Your purchase is still processing. This can take a minute — use \"Sync purchases\" to check again.");

    Analytics.Track(_licenseService.AnalyticsId(), "checkout_activation_delayed", new Dictionary<string, object?>
    {
      ["source"] = _source,
      ["app_slug"] = "stickily",
      ["reason"] = "activation_not_entitled",
    });
  }

  private async Task SyncPurchasesAsync()
  {
    if (_isWorking)
    {
      return;
    }

    _isWorking = true;
    _syncButton.IsEnabled = false;
    _signOutButton.IsEnabled = false;

    Analytics.Track(_licenseService.AnalyticsId(), "restore_started", new Dictionary<string, object?>
    {
      ["source"] = "offer_offramp",
    });

    SetStatus("Checking your account…");
    try
    {
      // Pro state is read from the license service after the restore rather than from the call's
      // result.
      await _licenseService.RestorePurchasesAsync("offer_offramp");

      if (_licenseService.IsPro)
      {
        RaiseEntitled();
      }
      else
      {
        SetStatus("No active purchase found on this account.");
      }
    }
    catch (Exception ex)
    {
      StickilyLog.Warn("commerce", "SyncPurchasesAsync: RestorePurchasesAsync failed", ex);
      // A failed restore shows the same text as finding nothing.
      SetStatus("No active purchase found on this account.");
    }
    finally
    {
      _isWorking = false;
      _syncButton.IsEnabled = true;
      _signOutButton.IsEnabled = true;
    }
  }

  private async Task SignOutFromOfferAsync()
  {
    if (_isWorking)
    {
      return;
    }

    _isWorking = true;
    _syncButton.IsEnabled = false;
    _signOutButton.IsEnabled = false;
    SetStatus(string.Empty);

    Analytics.Track(_licenseService.AnalyticsId(), "sign_out_clicked", new Dictionary<string, object?>
    {
      ["source"] = "offer_footer",
    });

    try
    {
      // ConfigureAwait(true) keeps the continuation on the UI thread, which the finally block
      // needs to re-enable the buttons.
      await _licenseService.SignOutAsync().ConfigureAwait(true);
    }
    catch (Exception ex)
    {
      StickilyLog.Warn("auth", "SignOutFromOfferAsync: SignOutAsync failed", ex);
    }
    finally
    {
      _isWorking = false;
      _syncButton.IsEnabled = true;
      _signOutButton.IsEnabled = true;
    }

    // Runs after the finally block, so the poll is cancelled and SignedOut raised even when
    // SignOutAsync failed.
    try
    {
      _activationCts?.Cancel();
    }
    catch
    {
    }

    _activationOverlay.Hide();

    SignedOut?.Invoke();
  }

  private void OnProActivated(OfferSlot slot)
  {
    // Checked first so a second activation report logs no duplicate purchase_completed.
    if (_entitledRaised)
    {
      return;
    }

    Analytics.Track(_licenseService.AnalyticsId(), "purchase_completed", new Dictionary<string, object?>
    {
      ["app_slug"] = "stickily",
      ["slot"] = slot.WireValue(),
      ["offer_slot"] = slot.TelemetryValue(),
      ["product_id"] = slot.WireValue(),
      ["plan"] = slot.PlanToken(),
      ["channel"] = "paddle",
    });

    _activationOverlay.Hide();
    // Clearing the pending purchase keeps a later load from starting another confirmation poll.
    _state.ClearPendingPurchase();

    RaiseEntitled();
  }

  private OfferSlot ResolvePendingSlot()
  {
    // Null or blank input, and any unknown token, falls back to Hook. Matching ignores case and
    // surrounding spaces.
    var pending = (_state.PendingOfferSlot ?? "").Trim();
    // For example " front_ltv " trims and uppercases to FRONT_LTV and selects FrontLtv.
    return pending.ToUpperInvariant() switch
    {
      "GSO" => OfferSlot.Gso,
      "FRONT_LTV" => OfferSlot.FrontLtv,
      _ => OfferSlot.Hook,
    };
  }

  private void RaiseEntitled()
  {
    if (_entitledRaised)
    {
      return;
    }

    // Set before the cancel and the event so a re-entrant call from an Entitled handler returns
    // early.
    _entitledRaised = true;

    try
    {
      _activationCts?.Cancel();
    }
    catch
    {
    }

    Entitled?.Invoke();
  }

  private void SetStatus(string message)
  {
    _statusText.Text = message;
  }
}
