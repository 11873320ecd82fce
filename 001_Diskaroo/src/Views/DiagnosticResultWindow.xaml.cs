using System.Windows;

namespace Diskaroo.Views;

/// <summary>
/// Result dialog for the diagnostics flow. Constructed via CreateSuccess or CreateError;
/// the user's primary intent is surfaced via the Outcome property after ShowDialog returns.
/// </summary>
public partial class DiagnosticResultWindow : Window
{
    /// <summary>
    /// Stays Dismiss when the window is closed from the title bar, since neither button handler
    /// runs then.
    /// </summary>
    public DialogOutcome Outcome { get; private set; } = DialogOutcome.Dismiss;

    // Private — construction is via the factories only.
    private DiagnosticResultWindow()
    {
        InitializeComponent();
    }

    /// <summary>Success result with the short code. Primary button = "Copy code".</summary>
    public static DiagnosticResultWindow CreateSuccess(string shortCode)
    {
        // InitializeComponent runs in the constructor first, so the named elements already exist
        // when the nested initializers set their text.
        var window = new DiagnosticResultWindow
        {
            Title = "Diagnostic report sent",
            TitleText = { Text = "Diagnostic report sent" },
            BodyText = { Text = "Share this code with support so we can find your report:" },
            CodeText = { Text = shortCode }
        };
        // The code box is collapsed in XAML, so only this factory makes it visible.
        window.CodeContainer.Visibility = Visibility.Visible;
        window.PrimaryButton.Content = "Copy code";
        return window;
    }

    /// <summary>Error result with a message. Primary button = "Try again".
    /// Empty / whitespace message is replaced with a generic fallback.</summary>
    public static DiagnosticResultWindow CreateError(string message)
    {
        var safeMessage = string.IsNullOrWhiteSpace(message)
            ? "Something went wrong. Please try again."
            : message;
        var window = new DiagnosticResultWindow
        {
            Title = "Couldn't send diagnostic report",
            TitleText = { Text = "Couldn't send diagnostic report" },
            BodyText = { Text = safeMessage }
        };
        window.CodeContainer.Visibility = Visibility.Collapsed;
        window.PrimaryButton.Content = "Try again";
        return window;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because assigning DialogResult closes the dialog and callers
        // read Outcome only once ShowDialog returns.
        Outcome = DialogOutcome.Primary;
        // Only valid on a window opened with ShowDialog; on a window opened any other way this
        // assignment throws.
        DialogResult = true;
        Close();
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = DialogOutcome.Dismiss;
        DialogResult = false;
        Close();
    }

    /// <summary>What the user did after the dialog closed. Dismiss = Done or closing the window;
    /// Primary = "Copy code" / "Try again".</summary>
    public enum DialogOutcome
    {
        Dismiss,
        Primary
    }
}
