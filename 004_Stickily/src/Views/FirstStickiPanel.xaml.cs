/*
 * Runs a one-shot flow: PostIt_Click creates the Sticki through the store and switches to the
 * success panel, and Got it, Escape or a failed create all lead to RaiseFinishedOnce. Boolean
 * flags guard each step, so repeated clicks, repeated Loaded events or a second completion do
 * nothing. _posted decides whether the completed event is tracked.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Views;

/// <summary>
/// The in-app "first Sticki" demo panel. The user types a note and posts
/// it, creating a real Sticki, then sees a short success state.
///
/// Every completion path — "Got it", Escape, or a failed create — marks
/// HasSeenFirstStickiDemo true and raises Finished exactly once.
/// </summary>
public partial class FirstStickiPanel : UserControl
{
    private readonly AppSettings _settings;
    private readonly StickiStore _store;
    private readonly string _analyticsId;
    /// <summary>
    /// Also keeps the post button disabled through TextChanged and gates the completion analytics.
    /// </summary>
    private bool _posted;
    private bool _finished;
    private bool _completedTracked;
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree; this flag keeps the shown
    /// event to one.
    /// </summary>
    private bool _didTrackShown;

    public event Action? Finished;

    public FirstStickiPanel(AppSettings settings, StickiStore store, string analyticsId)
    {
        _settings = settings;
        _store = store;
        _analyticsId = analyticsId;

        InitializeComponent();
        AutomationProperties.SetAutomationId(this, "FirstStickiPanel");

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        NoteTextBox.Focus();
        if (_didTrackShown) return;
        _didTrackShown = true;
        Analytics.Track(_analyticsId, "onboarding_demo_shown");
    }

    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PostItButton.IsEnabled = !_posted && !string.IsNullOrWhiteSpace(NoteTextBox.Text);
    }

    private void PostIt_Click(object sender, RoutedEventArgs e)
    {
        if (_posted) return;
        var text = NoteTextBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // _posted is set only after CreateSticki returns, so a throw leaves it false and
        // completion skips the completed event.
        try { _store.CreateSticki("", text); _posted = true; }
        catch (Exception ex)
        {
            // The Sticki was never created, so skip straight to the same
            // completion handoff "Got it" uses.
            StickilyLog.Warn("onboarding", "First-Sticki demo CreateSticki failed; skipping to tray handoff", ex);
            RaiseFinishedOnce();
            return;
        }
        Analytics.Track(_analyticsId, "onboarding_demo_sticki_created");
        ShowSuccess();
    }

    private void ShowSuccess()
    {
        CreatePanel.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Visible;
        GotItButton.Focus();

        // Checkmark pop: a single scale 0.5 -> 1.0 with BackEase overshoot.
        var pop = new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
        };
        // One animation drives both axes so the checkmark scales uniformly.
        CheckScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        CheckScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    private void GotIt_Click(object sender, RoutedEventArgs e) => RaiseFinishedOnce();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RaiseFinishedOnce();
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Public so the demo can also be ended from outside; the _finished guard turns any later call
    /// into a no-op.
    /// </summary>
    public void RaiseFinishedOnce()
    {
        if (_finished) return;
        _finished = true;
        if (_posted) TrackCompletedOnce();
        // Saves only when the flag actually changes, avoiding a redundant write.
        if (!_settings.HasSeenFirstStickiDemo)
        {
            _settings.HasSeenFirstStickiDemo = true;
            _settings.Save();
        }
        // Raised after the save, so handlers already see the demo marked as seen.
        Finished?.Invoke();
    }

    private void TrackCompletedOnce()
    {
        if (_completedTracked) return;
        _completedTracked = true;
        Analytics.Track(_analyticsId, "onboarding_demo_completed");
    }
}
