/*
 * Shows the app's styled modal prompts in three forms: a one-button notice, a two-button confirm
 * and a three-way choice. Each helper re-runs itself on the UI thread when called from another
 * thread. It then builds the window through Build, sets which buttons show and which answers
 * Enter, and reads back the Choice that the click handlers set before closing. Build fills in the
 * headline, the message and an optional detail, and picks an owner through ResolveOwner. If the
 * styled window throws, the helper logs a warning and falls back to the system MessageBox; if that
 * also fails, it returns a refusal.
 */
using System.Windows;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly;

/// <summary>
/// Which button a three-way <see cref="MarkdlyDialog"/> was dismissed with.
/// </summary>
public enum MarkdlyDialogChoice
{
    /// <summary>
    /// Cancel is declared first, so it is the zero value an unset Choice holds: a dialog closed
    /// without a button press reports Cancel, and Confirmed is false.
    /// </summary>
    Cancel,
    Affirm,
    Alternate,
}

/// <summary>
/// Markdly's own modal: a branded replacement for the stark system
/// <c>MessageBox</c>, so a prompt reads as part of the app rather
/// than an interruption from Windows.
/// </summary>
public sealed partial class MarkdlyDialog : Window
{
    /// <summary>The title the dialog was built with.</summary>
    public string TitleText { get; private set; } = string.Empty;

    /// <summary>Which button was pressed when it closed.</summary>
    public MarkdlyDialogChoice Choice { get; private set; }

    /// <summary>True when the affirm button closed the dialog.</summary>
    public bool Confirmed => Choice == MarkdlyDialogChoice.Affirm;

    /// <summary>
    /// The constructor is private, so every instance comes from Build through one of the static
    /// helpers.
    /// </summary>
    private MarkdlyDialog()
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
    }

    /// <summary>
    /// A single-button notice.
    /// </summary>
    public static void Alert(
        Window? owner,
        string title,
        string message,
        string? detail = null,
        string buttonText = "OK")
    {
        var dispatcher = System.Windows.Application.Current;
        // A call from a background thread is re-run synchronously on the dispatcher thread,
        // because WPF windows must live there. With no Application the check is skipped and the
        // call runs on the current thread.
        if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
        {
            dispatcher.Dispatcher.Invoke(() => Alert(owner, title, message, detail, buttonText));
            return;
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Collapsed;
            dialog.CancelButton.Visibility = Visibility.Collapsed;
            dialog.AffirmButton.Content = buttonText;
            dialog.AffirmButton.Style = (Style)dialog.FindResource("PrimaryButton");
            dialog.AffirmButton.IsDefault = true;
            // The single button is both default and cancel, so Enter and Escape each dismiss the
            // notice through its Click handler.
            dialog.AffirmButton.IsCancel = true;
            dialog.ShowDialog();
        }
        catch (Exception error)
        {
            // Fall back to the stark system dialog rather than losing the
            // message outright.
            MarkdlyDiagnosticLog.Warn("markdlydialog", "Branded Alert failed to show; falling back to MessageBox", error);
            try
            {
                // MessageBox has no separate detail area, so the detail is appended to the message
                // after a blank line.
                System.Windows.MessageBox.Show(
                    string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception fallbackError)
            {
                // Alert returns nothing, so a second failure can only be logged and the notice is
                // not shown.
                MarkdlyDiagnosticLog.Warn("markdlydialog", "MessageBox fallback for Alert also failed", fallbackError);
            }
        }
    }

    /// <summary>
    /// A two-button affirm/cancel prompt.
    /// </summary>
    public static bool Confirm(
        Window? owner,
        string title,
        string message,
        string confirmText = "OK",
        string cancelText = "Cancel",
        bool destructive = false,
        string? detail = null,
        bool defaultCancel = false)
    {
        var dispatcher = System.Windows.Application.Current;
        if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
        {
            // Invoke hands back the lambda's bool, so a caller on another thread still receives
            // the user's answer synchronously.
            return dispatcher.Dispatcher.Invoke(
                () => Confirm(owner, title, message, confirmText, cancelText,
                    destructive, detail, defaultCancel));
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Collapsed;
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            // Escape clicks Cancel through IsCancel, and its handler records Cancel before
            // closing.
            dialog.CancelButton.IsCancel = true;
            dialog.AffirmButton.Content = confirmText;
            dialog.AffirmButton.Style = destructive
                ? (Style)dialog.FindResource("MarkdlyDangerButton")
                : (Style)dialog.FindResource("PrimaryButton");

            // Destructive prompts, and those that ask for it, DEFAULT TO
            // CANCEL: Return must never commit one.
            if (destructive || defaultCancel)
            {
                dialog.CancelButton.IsDefault = true;
                // Clearing the affirm flag leaves Cancel as the only button that answers Enter.
                dialog.AffirmButton.IsDefault = false;
                dialog.CancelButton.Focus();
            }
            else
            {
                dialog.AffirmButton.IsDefault = true;
                dialog.AffirmButton.Focus();
            }
            dialog.ShowDialog();
            // True only when the affirm button closed the dialog; Cancel, Escape or the window's
            // close button all give false.
            return dialog.Confirmed;
        }
        catch (Exception error)
        {
            MarkdlyDiagnosticLog.Warn("markdlydialog", "Branded Confirm failed to show; falling back to MessageBox", error);
            try
            {
                var result = System.Windows.MessageBox.Show(
                    string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}",
                    title,
                    MessageBoxButton.OKCancel,
                    destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    (destructive || defaultCancel) ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                return result == MessageBoxResult.OK;
            }
            catch (Exception fallbackError)
            {
                MarkdlyDiagnosticLog.Warn("markdlydialog", "MessageBox fallback for Confirm also failed", fallbackError);
                // A prompt that could not be shown at all counts as a refusal, so the caller does
                // not go ahead.
                return false;
            }
        }
    }

    /// <summary>
    /// A three-way prompt: affirm / alternate / cancel.
    /// </summary>
    public static MarkdlyDialogChoice ConfirmThreeWay(
        Window? owner,
        string title,
        string message,
        string affirmText,
        string alternateText,
        string cancelText = "Cancel",
        bool destructive = false,
        string? detail = null)
    {
        var dispatcher = System.Windows.Application.Current;
        if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
        {
            return dispatcher.Dispatcher.Invoke(
                () => ConfirmThreeWay(owner, title, message, affirmText, alternateText,
                    cancelText, destructive, detail));
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Visible;
            dialog.AlternateButton.Content = alternateText;
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            dialog.CancelButton.IsCancel = true;
            dialog.AffirmButton.Content = affirmText;
            dialog.AffirmButton.Style = destructive
                ? (Style)dialog.FindResource("MarkdlyDangerButton")
                : (Style)dialog.FindResource("PrimaryButton");
            // Unlike Confirm, the three-way prompt always makes the affirm button the default,
            // even when destructive is set.
            dialog.AffirmButton.IsDefault = true;
            dialog.AffirmButton.Focus();
            dialog.ShowDialog();
            return dialog.Choice;
        }
        catch (Exception error)
        {
            MarkdlyDiagnosticLog.Warn("markdlydialog", "Branded ConfirmThreeWay failed to show; falling back to MessageBox", error);
            try
            {
                // The system dialog cannot show custom captions, so the user sees Yes, No and
                // Cancel. These map to affirm, alternate and cancel in the switch below, and
                // anything else, such as closing the box, counts as Cancel.
                var result = System.Windows.MessageBox.Show(
                    string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}",
                    title,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                return result switch
                {
                    MessageBoxResult.Yes => MarkdlyDialogChoice.Affirm,
                    MessageBoxResult.No => MarkdlyDialogChoice.Alternate,
                    _ => MarkdlyDialogChoice.Cancel,
                };
            }
            catch (Exception fallbackError)
            {
                MarkdlyDiagnosticLog.Warn("markdlydialog", "MessageBox fallback for ConfirmThreeWay also failed", fallbackError);
                // With neither dialog available, Cancel is returned so that callers take no
                // action.
                return MarkdlyDialogChoice.Cancel;
            }
        }
    }

    internal static MarkdlyDialog Build(Window? owner, string title, string message, string? detail)
    {
        // Title sets the window caption, while TitleText keeps the same string readable after
        // construction.
        var dialog = new MarkdlyDialog
        {
            TitleText = title,
            Title = title,
            Owner = ResolveOwner(owner),
        };

        // When no owner can be found, the dialog centres on the screen instead.
        if (dialog.Owner is null)
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.HeadlineLabel.Text = title;
        // A blank title or message collapses its label so no empty line is left in the layout.
        dialog.HeadlineLabel.Visibility = string.IsNullOrWhiteSpace(title)
            ? Visibility.Collapsed
            : Visibility.Visible;
        dialog.MessageLabel.Text = message;
        dialog.MessageLabel.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The detail panel is made visible only when there is detail text; otherwise it keeps the
        // visibility the markup gives it.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dialog.DetailLabel.Text = detail;
            dialog.DetailPanel.Visibility = Visibility.Visible;
        }

        return dialog;
    }

    /// <summary>
    /// A hidden or missing owner falls back to the active window, then to
    /// the main window.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        // The caller's owner is used only while it is visible. Otherwise the order is the first
        // active visible window, then a visible main window, then the original argument.
        if (owner is not null && owner.IsVisible)
            return owner;

        var app = System.Windows.Application.Current;
        // Without an Application there are no windows to search, so the given owner is returned
        // even if hidden or null.
        if (app is null)
            return owner;

        var active = app.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (active is not null && ReferenceEquals(active, owner) is false)
            return active;

        var main = app.MainWindow;
        if (main is not null && main.IsVisible)
            return main;

        // This last resort may return null or a hidden window; Build then centres a null-owner
        // dialog on the screen.
        return owner;
    }

    private void AffirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Choice is set before Close, so the helper reads it once ShowDialog returns.
        Choice = MarkdlyDialogChoice.Affirm;
        Close();
    }

    private void AlternateButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = MarkdlyDialogChoice.Alternate;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = MarkdlyDialogChoice.Cancel;
        Close();
    }
}
