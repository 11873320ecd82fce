using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TaldaTo.Offer;

namespace GalviRex;

/// <summary>
/// The offer cards under an eyebrow, a headline and a subhead (the WPF twin of TalviDex's offer
/// view). A card's button raises <see cref="SlotPurchaseRequested"/>; while a slot is busy no card
/// takes a click and the busy card's button shows a running bar.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexOfferGrid : UserControl
{
    private readonly TextBlock eyebrow = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly TextBlock headline = new() { FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock subhead = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// One row: every card sits side by side in equal-width columns.
    /// </summary>
    private readonly UniformGrid cards = new() { Rows = 1, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Rebuilt with the cards, one entry per card, so Sync can match each button and bar to the
    /// busy slot.
    /// </summary>
    private readonly List<(OfferSlot Slot, Button Cta, ProgressBar Busy)> ctas = new();
    private OfferTheme? theme;
    private IReadOnlyList<OfferSlotCopy> slots = Array.Empty<OfferSlotCopy>();
    private OfferSlot? busySlot;

    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;

    public LanvabexOfferGrid()
    {
        var column = new StackPanel { Margin = new Thickness(24) };
        foreach (var child in new UIElement[] { eyebrow, headline, subhead, cards }) column.Children.Add(child);
        Content = column;
    }

    /// <summary>The app's offer theme; its accent fills the card buttons.</summary>
    public OfferTheme? Theme { get => theme; set { theme = value; Build(); } }

    public string? Eyebrow
    {
        get => eyebrow.Text;
        set { eyebrow.Text = value ?? ""; eyebrow.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    public string Headline { get => headline.Text; set => headline.Text = value; }

    public string? Subhead
    {
        get => subhead.Text;
        set { subhead.Text = value ?? ""; subhead.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    /// <summary>
    /// Null becomes an empty list, which leaves the grid with no cards.
    /// </summary>
    public IReadOnlyList<OfferSlotCopy> Slots { get => slots; set { slots = value ?? Array.Empty<OfferSlotCopy>(); Build(); } }

    /// <summary>The slot whose purchase is running; null when none is.</summary>
    public OfferSlot? BusySlot { get => busySlot; set { busySlot = value; Sync(); } }

    private void Build()
    {
        cards.Children.Clear();
        // Cleared together with the children, so Sync never touches buttons that are no longer
        // shown.
        ctas.Clear();
        foreach (var copy in slots) cards.Children.Add(Card(copy));
        // New buttons take the current busy state at once.
        Sync();
    }

    private Border Card(OfferSlotCopy copy)
    {
        var column = new StackPanel();
        void Line(string? text, double size, FontWeight weight, Brush? brush = null)
        {
            // Empty lines are left out rather than kept as blank space.
            if (string.IsNullOrEmpty(text)) return;
            var line = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            if (brush is not null) line.Foreground = brush;
            column.Children.Add(line);
        }
        // The cards are white and their text takes the host's; the badge is the accent, inked to read on white.
        Line(copy.Badge, 12, FontWeights.Bold, theme is null ? null : LanvabexMoneyInk.StrokeOn((Color)ColorConverter.ConvertFromString(theme.Accent), Colors.White));
        Line(copy.Title, 17, FontWeights.SemiBold);
        Line(copy.Tagline, 13, FontWeights.Normal);
        // Price "9.99" with unit "/ month" reads "9.99 / month"; with no unit it is just the
        // price.
        Line(string.IsNullOrEmpty(copy.PriceUnit) ? copy.Price : $"{copy.Price} {copy.PriceUnit}", 22, FontWeights.Bold);
        foreach (var bullet in copy.Bullets) Line($"• {bullet}", 13, FontWeights.Normal);
        var busy = new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        var cta = new Button { Content = copy.Cta, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };
        if (theme is not null) cta.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Accent));
        // The handler captures this card's copy, so the event names the slot that was clicked.
        cta.Click += (_, _) => SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(copy));
        column.Children.Add(cta);
        column.Children.Add(busy);
        ctas.Add((copy.Slot, cta, busy));
        return new Border
        {
            Child = column,
            Width = 220,
            Margin = new Thickness(6),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
        };
    }

    private void Sync()
    {
        foreach (var (slot, cta, busy) in ctas)
        {
            // Any busy slot disables every card's button; only the busy slot's own bar runs.
            cta.IsEnabled = busySlot is null;
            busy.Visibility = busySlot == slot ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
