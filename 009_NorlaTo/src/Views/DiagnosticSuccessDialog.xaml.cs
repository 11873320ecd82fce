using System.Windows;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;

namespace NorlaTo.Views;

/// <summary>
/// Success screen for the hotkey test. Shows a code box the user can copy
/// from. The accompanying "Copied!" label appears for ~1.5s after a click
/// on Copy and is then hidden again.
/// </summary>
public partial class DiagnosticSuccessDialog : Window
{
    private readonly string _code;
    /// <summary>
    /// One timer is reused for every Copy click, so repeated clicks restart the 1.5s hide instead
    /// of stacking timers.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _copiedTimer;

    private DiagnosticSuccessDialog(string code)
    {
        InitializeComponent();
        _code = code;
        CodeBox.Text = code;

        _copiedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopiedLabel.Visibility = Visibility.Hidden;
        };

        // Focus Copy on show so Enter copies the code right away.
        Loaded += (_, _) => CopyButton.Focus();
    }

    public static void Show(Window? owner, string code)
    {
        var dialog = new DiagnosticSuccessDialog(code);
        // An owner is only set when it is loaded; otherwise the dialog shows without one.
        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }
        dialog.ShowDialog();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; on failure the
            // "Copied!" label is not shown.
            System.Windows.Clipboard.SetText(_code);
        }
        catch
        {
            return;
        }

        CopiedLabel.Visibility = Visibility.Visible;
        // Stop then Start restarts the full interval.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
