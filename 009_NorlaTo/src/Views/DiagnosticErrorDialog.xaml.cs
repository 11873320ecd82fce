using System.Windows;
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace NorlaTo.Views;

/// <summary>
/// Friendly error modal. Renders a single message card with two CTAs:
/// "Try again" asks the caller to run the test again, and "Done" closes
/// without retrying.
/// </summary>
public partial class DiagnosticErrorDialog : Window
{
    /// <summary>
    /// Stays false when the dialog is closed with the title-bar X, so closing that way counts as
    /// Done.
    /// </summary>
    public bool ShouldRetry { get; private set; }

    private DiagnosticErrorDialog(string message)
    {
        InitializeComponent();
        // A null or blank message falls back to a generic line, so the card is never empty.
        MessageBlock.Text = string.IsNullOrWhiteSpace(message)
            ? "Something went wrong. Please try again."
            : message;

        // Default focus on Try again so Enter immediately kicks off the retry
        // rather than dismissing — the user just saw the error and the
        // overwhelming intent is to re-run the test.
        Loaded += (_, _) => TryAgainButton.Focus();
    }

    /// <summary>
    /// Show the error dialog as a modal. Returns <see cref="ShouldRetry"/>:
    /// <c>true</c> means run the test again, <c>false</c> means stop.
    /// </summary>
    public static bool Show(Window? owner, string message)
    {
        var dialog = new DiagnosticErrorDialog(message);
        // An owner that has not loaded yet, or is already closed, can't be assigned, so the dialog
        // then shows without one.
        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }
        dialog.ShowDialog();
        return dialog.ShouldRetry;
    }

    private void TryAgain_Click(object sender, RoutedEventArgs e)
    {
        ShouldRetry = true;
        DialogResult = true;
        Close();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        ShouldRetry = false;
        DialogResult = false;
        Close();
    }
}
