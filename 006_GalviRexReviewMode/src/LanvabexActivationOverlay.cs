using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaldaTo.Offer;

namespace GalviRex;

/// <summary>
/// The scrim laid over a surface while a purchase is being activated: a progress bar in the app's
/// accent, a header, a detail line and Continue in background. Hidden until shown.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexActivationOverlay : UserControl
{
    private readonly Border card = new() { Width = 320, Padding = new Thickness(20), CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 14) };
    private readonly TextBlock header = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button continueButton = new() { Content = "Continue in background", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
    private OfferTheme? theme;
    private LanvabexSurfaceTheme surfaceTheme = new();

    public event EventHandler? ContinueInBackgroundRequested;

    public LanvabexActivationOverlay()
    {
        // Alpha 0x8C is 140 of 255, about 55% black over whatever the overlay covers.
        Background = new SolidColorBrush(Color.FromArgb(0x8C, 0, 0, 0));
        // Collapsed until Show, so it takes no space and no clicks.
        Visibility = Visibility.Collapsed;
        continueButton.Click += (_, _) => ContinueInBackgroundRequested?.Invoke(this, EventArgs.Empty);
        var column = new StackPanel();
        foreach (var child in new UIElement[] { progress, header, detail, continueButton }) column.Children.Add(child);
        card.Child = column;
        Content = card;
        // Painting here applies the default surface theme before any theme is set.
        Paint();
    }

    /// <summary>The app's offer theme; its accent colours the progress bar.</summary>
    public OfferTheme? Theme { get => theme; set { theme = value; Paint(); } }

    /// <summary>
    /// Null falls back to a default surface theme, so Paint never sees null.
    /// </summary>
    public LanvabexSurfaceTheme SurfaceTheme { get => surfaceTheme; set { surfaceTheme = value ?? new(); Paint(); } }

    public string Header { get => header.Text; set => header.Text = value; }

    public string? Detail
    {
        get => detail.Text;
        // Null or empty text hides the line; the stored text is never null.
        set { detail.Text = value ?? ""; detail.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    /// <summary>Whether the overlay is up, between <see cref="Show"/> and <see cref="Hide"/>.</summary>
    public bool IsBusy { get; private set; }

    public void Show()
    {
        // Show and Hide only flip IsBusy and visibility; header and detail keep their text.
        IsBusy = true;
        Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        IsBusy = false;
        Visibility = Visibility.Collapsed;
    }

    private void Paint()
    {
        card.Background = surfaceTheme.CardSurface;
        header.Foreground = surfaceTheme.Foreground;
        detail.Foreground = continueButton.Foreground = surfaceTheme.Muted;
        // Without a theme, or with an accent that is not a colour, the bar keeps whatever
        // foreground it had, including one from an earlier theme.
        if (theme is not null && ColorConverter.ConvertFromString(theme.Accent) is Color accent)
            progress.Foreground = new SolidColorBrush(accent);
    }
}
