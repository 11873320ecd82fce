/*
 * Shows a branded modal for yes/no confirmations and for single-button alerts, built by Build with
 * an owner chosen by ResolveOwner. Both public methods switch to the UI dispatcher when called
 * from another thread. If the branded window fails, they log the failure and fall back to a
 * MessageBox; if that also fails, Confirm returns false and Alert does nothing. The user's choice
 * is read back from Confirmed, which only the affirm button sets to true.
 */
using System;
using System.Linq;
using System.Windows;
using Stickily.Services;

namespace Stickily.Views;

/// Stickily's own confirmation/alert modal. Prefer <see cref="Confirm"/> / <see cref="Alert"/>
/// over the native <see cref="MessageBox"/>, which is only used as a fallback.
public sealed partial class StickilyDialog : Window
{
    /// <summary>
    /// Stays false unless the affirm button was clicked; closing the dialog any other way leaves it
    /// false.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// The headline this dialog was opened with.
    public string TitleText { get; private set; } = string.Empty;

    private StickilyDialog()
    {
        InitializeComponent();
    }

    /// Shows a confirmation dialog and returns true if the user chose <paramref name="confirmText"/>.
    public static bool Confirm(
        Window? owner,
        string title,
        string message,
        string confirmText = "OK",
        string cancelText = "Cancel",
        bool destructive = false,
        string? detail = null)
    {
        var app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            // Runs this method again, synchronously, on the UI thread and hands its answer back to
            // the calling thread.
            return app.Dispatcher.Invoke(() => Confirm(owner, title, message, confirmText, cancelText, destructive, detail));
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            dialog.CancelButton.IsCancel = true;

            dialog.AffirmButton.Content = confirmText;
            dialog.AffirmButton.Style = destructive
                ? (Style)dialog.FindResource("CreamDangerButton")
                : (Style)dialog.FindResource("BrandButton");

            // For destructive actions Cancel is the default button and takes focus, so pressing
            // Enter backs out; otherwise Enter confirms.
            if (destructive)
            {
                dialog.CancelButton.IsDefault = true;
                dialog.AffirmButton.IsDefault = false;
                dialog.CancelButton.Focus();
            }
            else
            {
                dialog.AffirmButton.IsDefault = true;
                dialog.AffirmButton.Focus();
            }

            // Blocks until the dialog closes.
            dialog.ShowDialog();
            return dialog.Confirmed;
        }
        catch (Exception failure)
        {
            StickilyLog.Warn("stickilydialog", "Branded Confirm failed to show; falling back to MessageBox", failure);
            try
            {
                // The fallback places the detail under the message, separated by a blank line.
                string fullMessage = string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}";
                // The fallback matches the branded defaults: destructive prompts show a warning
                // and preselect Cancel, and only OK counts as confirmed.
                return MessageBox.Show(fullMessage, title,
                           MessageBoxButton.OKCancel,
                           destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                           destructive ? MessageBoxResult.Cancel : MessageBoxResult.OK)
                       == MessageBoxResult.OK;
            }
            catch (Exception fallbackFailure)
            {
                StickilyLog.Warn("stickilydialog", "MessageBox fallback for Confirm also failed", fallbackFailure);
                // If neither dialog can be shown, the action is treated as declined.
                return false;
            }
        }
    }

    /// Shows a single-action information/error dialog.
    public static void Alert(Window? owner, string title, string message, string? detail = null, string buttonText = "OK")
    {
        var app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => Alert(owner, title, message, detail, buttonText));
            return;
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            // Only one button shows, and it is both default and cancel, so Enter and Escape each
            // dismiss the alert.
            dialog.CancelButton.Visibility = Visibility.Collapsed;
            dialog.AffirmButton.Content = buttonText;
            dialog.AffirmButton.Style = (Style)dialog.FindResource("BrandButton");
            dialog.AffirmButton.IsDefault = true;
            dialog.AffirmButton.IsCancel = true;

            dialog.ShowDialog();
        }
        catch (Exception failure)
        {
            StickilyLog.Warn("stickilydialog", "Branded Alert failed to show; falling back to MessageBox", failure);
            try
            {
                string fullMessage = string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}";
                MessageBox.Show(fullMessage, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception fallbackFailure)
            {
                StickilyLog.Warn("stickilydialog", "MessageBox fallback for Alert also failed", fallbackFailure);
            }
        }
    }

    internal static StickilyDialog Build(Window? owner, string title, string message, string? detail)
    {
        var dialog = new StickilyDialog
        {
            TitleText = title,
            Title = title,
            Owner = ResolveOwner(owner)
        };
        // Without a usable owner, the dialog centers on the screen instead of over a window.
        if (dialog.Owner == null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.HeadlineLabel.Text = title;
        dialog.MessageLabel.Text = message;
        // The detail panel appears only when the detail text is not blank.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dialog.DetailLabel.Text = detail;
            dialog.DetailPanel.Visibility = Visibility.Visible;
        }

        return dialog;
    }

    /// A hidden owner is no use to the dialog, so fall back to the active window, then the
    /// main window, and finally the owner that was passed in.
    private static Window? ResolveOwner(Window? owner)
    {
        // Example: a hidden owner is skipped; a visible active window is used if there is one,
        // then a visible main window, and otherwise the hidden owner is returned.
        if (owner != null && owner.IsVisible)
        {
            return owner;
        }

        var application = Application.Current;
        if (application == null)
        {
            // Without a running application, the passed owner is returned even if it is hidden.
            return owner;
        }

        var active = application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        // The active-window check never returns the passed owner itself.
        if (active != null && !ReferenceEquals(active, owner))
        {
            return active;
        }

        var main = application.MainWindow;
        return main != null && main.IsVisible ? main : owner;
    }

    private void AffirmButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
