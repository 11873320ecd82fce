using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace GalviRex;

/// <summary>
/// The first screen of the onboarding (the WPF twin of 003's LanvabexWelcomeScreen): app mark, "Welcome to …",
/// the app's promise, Get started on the app's accent, and the legal line.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexWelcomeScreen : UserControl
{
    private readonly Image icon = new() { Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock title = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock promise = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 16) };
    private readonly Button start = new() { Content = "Get started", MinHeight = 36 };
    private readonly TextBlock legal = new() { Opacity = 0.72, FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
    private string appName = "";
    private OfferTheme? appTheme;
    private Uri? termsUri, privacyUri;
    private bool shown;

    public event EventHandler? GetStartedRequested;

    public LanvabexWelcomeScreen()
    {
        start.Click += (_, _) => GetStartedRequested?.Invoke(this, EventArgs.Empty);
        var column = new StackPanel { Width = 340, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in new UIElement[] { icon, title, promise, start, legal })
            column.Children.Add(child);
        Content = column;
        // Loaded can fire more than once, so the flag keeps welcome_shown to one emission. It
        // sends the Promise text held at that first load, so set Promise before showing the
        // screen.
        Loaded += (_, _) =>
        {
            if (shown) return;
            shown = true;
            Journey?.Emit("welcome_shown", ("promise", Promise));
        };
    }

    public LanvabexJourney? Journey { get; set; }

    /// <summary>
    /// The bare name is kept separately because the title holds the full "Welcome to …" text.
    /// </summary>
    public string AppName { get => appName; set { appName = value; title.Text = $"Welcome to {value}"; } }

    public string Promise { get => promise.Text; set => promise.Text = value; }

    public ImageSource? AppIcon
    {
        get => icon.Source;
        set { icon.Source = value; icon.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    /// <summary>The app's offer theme; its accent paints Get started.</summary>
    public OfferTheme? AppTheme
    {
        get => appTheme;
        set
        {
            appTheme = value;
            // Only a parsable accent repaints the button, with white text on it. A null theme
            // leaves the current colours as they are.
            if (value is not null && ColorConverter.ConvertFromString(value.Accent) is Color accent)
            {
                start.Background = new SolidColorBrush(accent);
                start.Foreground = Brushes.White;
            }
        }
    }

    public Uri? TermsUri { get => termsUri; set { termsUri = value; SyncLegal(); } }

    public Uri? PrivacyUri { get => privacyUri; set { privacyUri = value; SyncLegal(); } }

    /// <summary>
    /// Uses the same legal line as the sign-in screen, so both read alike.
    /// </summary>
    private void SyncLegal() => LanvabexSignInScreen.FillLegal(legal, termsUri, privacyUri);
}
