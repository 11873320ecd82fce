/*
 * Shows a modal passphrase prompt and returns the entered text, or null when cancelled. Prompt
 * builds the dialog and shows it modally, and reads Passphrase only when TryAccept has set
 * DialogResult to true. In confirming mode a second box must match the first.
 */
using System.Windows;
using System.Windows.Input;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Views;

/// <summary>
/// Modal passphrase prompt: one window for unlock (enter passphrase) and,
/// with <c>confirming</c> set, lock (enter it twice).
/// </summary>
public partial class PassphraseDialog : Window
{
    private readonly bool _confirming;

    public string? Passphrase { get; private set; }

    private PassphraseDialog(string message, string informative, bool confirming)
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        _confirming = confirming;
        MessageText.Text = message;
        InformativeText.Text = informative;
        ConfirmInput.Visibility = confirming ? Visibility.Visible : Visibility.Collapsed;
        // Focus goes to the passphrase box once the window has loaded, so the user can type
        // straight away.
        Loaded += (_, _) => PassphraseInput.Focus();
    }

    /// <summary>Prompt for a passphrase. Null means the user cancelled.</summary>
    public static string? Prompt(Window? owner, string message, string informative, bool confirming = false)
    {
        var dialog = new PassphraseDialog(message, informative, confirming) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Passphrase : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => TryAccept();

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { TryAccept(); e.Handled = true; }
        // Escape sets DialogResult to false, which closes the dialog and makes Prompt return null.
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }

    /// <summary>
    /// Only an empty string is rejected, so a passphrase made of spaces is accepted. On a mismatch
    /// only the confirm box is cleared and refocused, keeping the first entry. Setting DialogResult
    /// to true closes the modal window.
    /// </summary>
    private void TryAccept()
    {
        var passphrase = PassphraseInput.Password;
        if (string.IsNullOrEmpty(passphrase))
        {
            ShowError("Enter a passphrase.");
            return;
        }

        if (_confirming && passphrase != ConfirmInput.Password)
        {
            ShowError("Passphrases don't match.");
            ConfirmInput.Clear();
            ConfirmInput.Focus();
            return;
        }

        Passphrase = passphrase;
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
