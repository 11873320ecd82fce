using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace GalviRex;

/// <summary>
/// The offer cards with their headline, a status line and Restore purchases / Sign out (the WPF twin of 003's
/// LanvabexOfferView). A card's button raises <see cref="SlotPurchaseRequested"/>; while busy no card takes a tap.
/// The offers page, final paywall and nudge build on it; the activation overlay covers the cards while a
/// purchase activates.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class LanvabexOfferView : UserControl
{
    private readonly StackPanel column = new() { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock appCaption = new() { Opacity = 0.72, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock headline = new() { FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock subhead = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly UniformGrid cards = new() { Rows = 1, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 16) };
    private readonly TextBlock status = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly StackPanel accountRow = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock accountLabel = new() { Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button quit;
    /// <summary>
    /// Its header is set once here and never changed by the view.
    /// </summary>
    private readonly LanvabexActivationOverlay activation = new() { Header = "Activating your purchase…" };
    private readonly List<Button> ctas = new();
    private OfferTheme? appTheme;
    private string? signedInEmail;
    private bool busy;

    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;
    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? ContinueInBackgroundRequested;

    public LanvabexOfferView()
    {
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        footer.Children.Add(Link("Restore purchases", () => SyncPurchasesRequested?.Invoke(this, EventArgs.Empty)));
        footer.Children.Add(Link("Sign out", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        quit = Link("Quit", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        // Quit stays hidden until ShowQuit turns it on.
        quit.Visibility = Visibility.Collapsed;
        footer.Children.Add(quit);
        accountRow.Children.Add(accountLabel);
        foreach (var child in new UIElement[] { appCaption, headline, subhead, cards, status, accountRow, footer })
            column.Children.Add(child);
        // Re-raised from the view, so hosts subscribe here rather than to the overlay.
        activation.ContinueInBackgroundRequested += (_, _) => ContinueInBackgroundRequested?.Invoke(this, EventArgs.Empty);
        var root = new Grid();
        // Both children share the Grid's one cell; the overlay, added last, draws over the
        // scrolling column and covers the whole view when shown.
        root.Children.Add(new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(activation);
        Content = root;
        // Runs once so the empty subhead, status and account row start hidden.
        Sync();
    }

    /// <summary>The column the cards sit in; the screens add their own rows to it.</summary>
    protected StackPanel Column => column;

    public LanvabexJourney? Journey { get; set; }

    /// <summary>
    /// The theme also goes to the overlay. Cards already built keep the accent they were made with;
    /// only the next Apply uses the new one.
    /// </summary>
    public OfferTheme? AppTheme { get => appTheme; set { appTheme = value; activation.Theme = value; Sync(); } }

    public string AppName
    {
        get => appCaption.Text;
        // An empty name hides the caption line.
        set { appCaption.Text = value; appCaption.Visibility = Shown(!string.IsNullOrEmpty(value)); }
    }

    public bool ShowQuit { get => quit.Visibility == Visibility.Visible; set => quit.Visibility = Shown(value); }

    public string? SignedInEmail { get => signedInEmail; set { signedInEmail = value; Sync(); } }

    /// <summary>
    /// Busy only disables the card buttons; the footer links stay usable, and the overlay is driven
    /// separately through Activating.
    /// </summary>
    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    /// <summary>The activation overlay covers the cards while a purchase activates.</summary>
    public bool Activating
    {
        // Reads the overlay's own state; setting it leaves IsBusy untouched.
        get => activation.IsBusy;
        set
        {
            if (value) activation.Show();
            else activation.Hide();
        }
    }

    public string? StatusMessage
    {
        get => status.Text;
        set { status.Text = value ?? ""; status.Visibility = Shown(!string.IsNullOrEmpty(value)); }
    }

    /// <summary>Shows a resolved screen's headline and body over the copies of its cards.</summary>
    protected void Apply(string headlineText, string? body, IReadOnlyList<ResolvedOfferCard> offerCards)
    {
        headline.Text = headlineText;
        // A null body becomes empty text, which Sync then hides.
        subhead.Text = body ?? "";
        cards.Children.Clear();
        // Cleared together with the cards, so Sync only enables or disables buttons still shown.
        ctas.Clear();
        foreach (var copy in OfferCardSet.Copies(offerCards)) cards.Children.Add(Card(copy));
        Sync();
    }

    protected static Button Link(string label, Action click)
    {
        var button = new Button { Content = label, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(8, 8, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    protected static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    private UIElement Card(OfferSlotCopy copy)
    {
        var column = new StackPanel();
        // Badge and tagline appear only when set; title, price and button always do.
        if (!string.IsNullOrEmpty(copy.Badge))
            column.Children.Add(new TextBlock { Text = copy.Badge, FontWeight = FontWeights.Bold, Foreground = Accent() });
        column.Children.Add(new TextBlock { Text = copy.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(copy.Tagline))
            column.Children.Add(new TextBlock { Text = copy.Tagline, Opacity = 0.72, TextWrapping = TextWrapping.Wrap });
        column.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(copy.PriceUnit) ? copy.Price : $"{copy.Price} {copy.PriceUnit}", FontSize = 20, Margin = new Thickness(0, 8, 0, 8) });
        foreach (var bullet in copy.Bullets)
            column.Children.Add(new TextBlock { Text = $"• {bullet}", TextWrapping = TextWrapping.Wrap });
        // White text on the accent fill.
        var cta = new Button { Content = copy.Cta, MinHeight = 36, Margin = new Thickness(0, 12, 0, 0), Background = Accent(), Foreground = Brushes.White };
        cta.Click += (_, _) => SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(copy));
        ctas.Add(cta);
        column.Children.Add(cta);
        return new Border { Width = 220, Margin = new Thickness(6), Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = column };
    }

    /// <summary>
    /// Builds a fresh brush on each call. Without an app theme the accent comes from
    /// OfferTheme.For.
    /// </summary>
    private Brush Accent() => new SolidColorBrush((Color)ColorConverter.ConvertFromString(appTheme?.Accent ?? OfferTheme.For("").Accent));

    private void Sync()
    {
        foreach (var cta in ctas) cta.IsEnabled = !busy;
        // A null email clears the label, and an empty one also hides the row.
        accountLabel.Text = signedInEmail is null ? "" : $"Signed in as {signedInEmail}";
        accountRow.Visibility = Shown(!string.IsNullOrEmpty(signedInEmail));
        // Visibility follows the text on every sync, so Apply only has to set the text.
        subhead.Visibility = Shown(!string.IsNullOrEmpty(subhead.Text));
        status.Visibility = Shown(!string.IsNullOrEmpty(status.Text));
    }
}
