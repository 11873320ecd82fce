using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using Gtk;
using SayCopyPaste.Services;

namespace SayCopyPaste.Views;

/// <summary>
/// The post-checkout "Activating Pro access…" overlay as its own ApplicationWindow, composing the shared LanvabexActivationOverlay spinner and an
/// elapsed-time read-out.
///
/// It polls CentralAuthService.Instance.PollPostCheckoutAsync(ct) about every 2 s up to a hard ceiling of 120 s. A 1 s UiTimer updates the elapsed
/// read-out ("Starting your free trial… (elapsed X:YZ)" or "This usually takes a few seconds. (elapsed X:YZ)"). It tracks
/// checkout_activation_delayed for each attempt that is not yet granted, subscription_activated on success and checkout_activation_failed
/// {elapsed_s, recoverable=true} when the ceiling lapses. On a lapse it shows a calm recoverable pane with the order reference and raises
/// PendingRecoverable. The overlay holds until the grant lands or the ceiling lapses.
///
/// Wiring: the owner constructs it, calls Begin(isTrialLane, orderId) (or BeginExternal/FinishExternal when another component does the checking),
/// and subscribes ProActivated, PendingRecoverable and WaitStopped. DismissOverlay hooks the shared overlay's "continue in background" action: it
/// cancels the poll loop and hides the window.
/// </summary>
internal sealed class ActivationOverlayWindow : ApplicationWindow
{
    /// <summary>Fired when the post-checkout grant resolves: (1) ProActivated — success; (2) PendingRecoverable(orderId) — the ceiling lapsed
    /// but the purchase is safe.</summary>
    public event Action? ProActivated;
    public event Action<string?>? PendingRecoverable;
    /// <summary>Fired when an external wait is stopped before it resolved.</summary>
    public event Action? WaitStopped;

    private readonly Stopwatch _elapsed = new();
    private readonly UiTimer _timer;
    private readonly LanvabexActivationOverlay _overlay;
    private CancellationTokenSource? _cts;
    private bool _resolved;
    private string? _orderId;
    private bool _isTrialLane;
    private bool _external;

    public ActivationOverlayWindow(global::Gtk.Application app)
        : base(System.Array.Empty<GObject.ConstructArgument>())
    {
        Application = app;
        Title = "SayCopyPaste";
        SetDefaultSize(420, 260);
        SetModal(true);
        ApplyAppCss();
        AddCssClass("lanvabex-root");

        // Overlay host: the normal content layout is the overlay child; the shared scrim/spinner overlay sits on top of it.
        var overall = new Overlay { Hexpand = true, Vexpand = true };
        var content = global::Gtk.Box.New(Orientation.Vertical, 0);
        content.Hexpand = true;
        content.Vexpand = true;
        overall.SetChild(content);

        _overlay = new LanvabexActivationOverlay(TaldaTo.Offer.OfferTheme.For("saycopypaste"));
        _overlay.ContinueInBackgroundRequested += () => UiDispatcher.Post(DismissOverlay);
        overall.AddOverlay(_overlay);
        SetChild(overall);

        _timer = new UiTimer { Interval = TickInterval };
        _timer.Tick += UpdateElapsed;
    }

    /// <summary>Show the overlay and start polling CentralAuthService.Instance.PollPostCheckoutAsync(ct) until the grant lands or the hard
    /// ceiling lapses.</summary>
    public void Begin(bool isTrialLane, string? orderId)
    {
        _isTrialLane = isTrialLane;
        _orderId = orderId;
        _resolved = false;
        _overlay.Header = "Activating Pro access…";
        _overlay.Show();
        _elapsed.Restart();
        _timer.Start();
        // Fill the read-out at once with 0:00 instead of waiting for the first tick.
        UpdateElapsed();
        _external = false;

        // Cancel any earlier loop first. Its token stays cancelled, so it skips the ceiling
        // Resolve(false) for this new wait.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _ = PollLoopAsync(_cts.Token);
    }

    /// <summary>Show the overlay without polling; the result is delivered later through FinishExternal.</summary>
    public void BeginExternal(bool isTrialLane, string? orderId)
    {
        _isTrialLane = isTrialLane;
        _orderId = orderId;
        _resolved = false;
        _external = true;
        _overlay.Header = "Activating Pro access…";
        _overlay.Show();
        _elapsed.Restart();
        _timer.Start();
        UpdateElapsed();

        // No poll loop runs, but the fresh token is what FinishExternal, IsPolling and
        // DismissOverlay check to tell that this wait is still live.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
    }

    public void FinishExternal(bool success)
    {
        // Results count only while the external wait is live: not after StopExternalWait or
        // DismissOverlay cancelled it, nor outside BeginExternal. Resolve also ignores repeats.
        if (!_external || _cts is not { IsCancellationRequested: false })
            return;
        Resolve(success);
    }

    public void StopExternalWait()
    {
        if (!_external || _resolved) return;
        _cts?.Cancel();
        WaitStopped?.Invoke();
    }

    /// <summary>
    /// This is also true during an external wait, because BeginExternal sets a live token.
    /// </summary>
    public bool IsPolling => !_resolved && _cts is { IsCancellationRequested: false };

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _elapsed.Elapsed < HardCeiling)
            {
                bool granted;
                // Resuming on the captured context keeps later work on the stopwatch, timer and
                // overlay on the same context as the caller.
                try { granted = await CentralAuthService.Instance.PollPostCheckoutAsync(ct).ConfigureAwait(true); }
                catch (Exception e) { DiagnosticLogBuffer.Shared.Add("warn", "commerce", "activation_poll_failed", e); granted = false; }

                if (CentralAuthService.ActivationResolved(granted, CentralAuthService.Instance.Access))
                {
                    Resolve(true);
                    break;
                }

                // Not granted yet — keep waiting toward the ceiling.
                Analytics.Track("checkout_activation_delayed", new Dictionary<string, object?> { ["elapsed_s"] = (int)_elapsed.Elapsed.TotalSeconds });
                // With instant polls, this gives about 60 attempts within the 120 s ceiling. A
                // cancel here breaks out, and the check below then skips Resolve(false).
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                catch (OperationCanceledException) { break; }
            }

            // Hard ceiling reached while still not granted.
            if (!ct.IsCancellationRequested)
                Resolve(false);
        }
        catch (OperationCanceledException) { }
    }

    private void Resolve(bool success)
    {
        // Resolve runs once per wait, whichever of the poll loop or FinishExternal gets here
        // first.
        if (_resolved) return;
        _resolved = true;
        _timer.Stop();
        // Freezing the stopwatch keeps the elapsed_s reported below at the moment of resolution.
        _elapsed.Stop();

        if (success)
        {
            Analytics.Track("subscription_activated", new Dictionary<string, object?> { ["source"] = "payfirst_onboarding" });
            // Only success hides the window. The failure branch leaves it open on the calm pane.
            UiDispatcher.Post(() => { ProActivated?.Invoke(); _overlay.Hide(); Hide(); });
        }
        else
        {
            Analytics.Track("checkout_activation_failed", new Dictionary<string, object?>
            {
                ["elapsed_s"] = (int)_elapsed.Elapsed.TotalSeconds,
                ["recoverable"] = true
            });

            // Calm pane: the purchase is safe and still being confirmed; the order id is shown and handed to the owner.
            UiDispatcher.Post(() =>
            {
                _overlay.Header = "Still finishing up…";
                _overlay.Detail = _orderId is { Length: > 0 }
                    ? $"We're still on it. Your purchase is safe — reference {_orderId}. We'll keep checking; you can close this and come back."
                    : "We're still on it. Your purchase is safe. We'll keep checking; you can close this and come back.";
                PendingRecoverable?.Invoke(_orderId);
            });
        }
    }

    public void DismissOverlay()
    {
        // Worked out before the Cancel below, since cancelling flips IsCancellationRequested.
        // After StopExternalWait has cancelled, this is false, so WaitStopped is not raised twice.
        var stopsExternalWait = _external && !_resolved && _cts is { IsCancellationRequested: false };
        _cts?.Cancel();
        if (stopsExternalWait)
            WaitStopped?.Invoke();
        _timer.Stop();
        _elapsed.Stop();
        _overlay.Hide();
        Hide();
    }

    // The wait shows a single (elapsed) figure.
    private void UpdateElapsed()
    {
        // Once resolved, a late tick must not overwrite the success text or the calm pane.
        if (_resolved) return;
        var e = _elapsed.Elapsed;
        // Minutes are not wrapped at the hour. For example, 75 s shows as "1:15".
        var str = $"{(int)e.TotalMinutes}:{e.Seconds:00}";
        _overlay.Detail = _isTrialLane
            ? $"Starting your free trial… (elapsed {str})"
            : $"This usually takes a few seconds. (elapsed {str})";
    }

    private static readonly TimeSpan HardCeiling = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private void ApplyAppCss()
    {
        var theme = TaldaTo.Offer.OfferTheme.For("saycopypaste");
        TalviDex.GtkUi.ApplyCssToDisplay(TalviDex.GtkUi.BuildAppCss(theme, isLight: false));
    }
}
