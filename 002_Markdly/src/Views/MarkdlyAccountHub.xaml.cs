/*
 * Builds an account panel showing the signed-in e-mail, one row per portfolio app marked owned or
 * available, and an upsell card. A host calls Bind with the account's entitlement strings and
 * purchase flags. Bind works out which apps are owned and wraps each one in an AppRowVM, whose
 * glyph, brushes and trailing-element visibilities are fixed when it is built. It then sets the
 * upsell card's border colour. Buttons only raise events for the host. Theme brushes are looked up
 * by key with hard-coded fallback colours, so the panel still renders without those resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Markdly.Services;

namespace Markdly.Views;

/// <summary>
/// In-app Taldato hub. Shows the signed-in status and Apps Included
/// entitlement plus the Lanvabex portfolio — entitled apps manage here,
/// non-entitled apps show the shared annual multi-app upsell.
/// </summary>
public partial class MarkdlyAccountHub : UserControl
{
    /// <summary>
    /// Raised by the click handlers below; the control performs no navigation or purchase itself,
    /// so a host must subscribe for these buttons to have any effect.
    /// </summary>
    public event EventHandler? ManageMarkdlyRequested;
    public event EventHandler? AnnualUpsellRequested;
    public event EventHandler<string>? OpenAppPageRequested;

    /// <summary>
    /// Per-row view model whose brushes are resolved once in the constructor against the given
    /// scope, so existing rows keep their colours until Bind builds new ones.
    /// </summary>
    private sealed class AppRowVM
    {
        private static readonly string OwnedGlyph = char.ConvertFromUtf32(0xE73E);
        private static readonly string AvailableGlyph = char.ConvertFromUtf32(0xEA3A);

        private readonly bool _owned;
        private readonly Trailing _trailing;

        public string Slug { get; }
        public string DisplayName { get; }

        public AppRowVM(FrameworkElement scope, string slug, string name, bool owned)
        {
            Slug = slug;
            DisplayName = name;
            _owned = owned;
            // Picks exactly one trailing element: an owned row with the "markdly" slug gets the
            // manage button, other owned rows the active marker, and unowned rows the available
            // marker; each Visibility property below tests one of these cases.
            _trailing = owned ? (slug == "markdly" ? Trailing.ManageMarkdly : Trailing.Active) : Trailing.Available;
            RowBackground = owned
                ? ResolveBrush(scope, "MarkdlySubtleRowBrush", Color.FromArgb(20, 255, 255, 255))
                : ResolveBrush(scope, "MarkdlyCardSurfaceBrush", Color.FromArgb(13, 255, 255, 255));
            RowBorder = owned
                ? ResolveBrush(scope, "MarkdlySuccessBorderBrush", Color.FromArgb(68, 52, 199, 89))
                : ResolveBrush(scope, "MarkdlySoftBorderBrush", Color.FromArgb(26, 255, 255, 255));
            IconBrush = owned
                ? ResolveBrush(scope, "SuccessBrush", Color.FromRgb(52, 199, 89))
                : ResolveBrush(scope, "MarkdlyTextTertiaryBrush", Color.FromArgb(115, 255, 255, 255));
            NameBrush = owned
                ? ResolveBrush(scope, "MarkdlyTextPrimaryBrush", Color.FromRgb(250, 250, 250))
                : ResolveBrush(scope, "MarkdlyTextSecondaryBrush", Color.FromRgb(161, 161, 170));
        }

        public string IconGlyph => _owned ? OwnedGlyph : AvailableGlyph;
        public Brush IconBrush { get; }
        public Brush RowBackground { get; }
        public Brush RowBorder { get; }
        public Brush NameBrush { get; }
        public FontWeight NameWeight => _owned ? FontWeights.SemiBold : FontWeights.Normal;
        public Visibility ManageVisibility => _trailing == Trailing.ManageMarkdly ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActiveVisibility => _trailing == Trailing.Active ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AvailableVisibility => _trailing == Trailing.Available ? Visibility.Visible : Visibility.Collapsed;
    }

    private enum Trailing
    {
        ManageMarkdly,
        Active,
        Available
    }

    // Fixed list of the apps in the Lanvabex portfolio.
    private static readonly (string Slug, string Name)[] Portfolio =
    {
        ("scry", "Scry"),
        ("norlato", "NorlaTo"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("terminaltags", "Terminal Tags"),
        ("stickily", "Stickily"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoingly"),
    };

    public MarkdlyAccountHub()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populate the hub from a loaded Taldato: its entitlements,
    /// whether Markdly itself is purchased, the signed-in e-mail and whether
    /// the annual upsell may be shown.
    /// </summary>
    public void Bind(IReadOnlyList<string> accountEntitlements,
                     bool markdlyIsPurchased,
                     string? accountEmail,
                     bool isPurchasedForUpsell)
    {
        // A null entitlement list is treated as empty, so only the "markdly" row can then be
        // owned, through markdlyIsPurchased.
        var ents = accountEntitlements ?? Array.Empty<string>();
        // Apps Included unlocks every app in the portfolio.
        bool ownsBundle = ents.Contains("lanvabex_premium");

        var email = accountEmail;
        if (!string.IsNullOrWhiteSpace(email))
        {
            AccountEmailLabel.Text = email;
            AccountEmailLabel.Visibility = Visibility.Visible;
        }
        else
        {
            AccountEmailLabel.Visibility = Visibility.Collapsed;
        }

        // One row per portfolio entry, in array order. An app is owned if the bundle entitlement
        // is present or the list holds its slug with "_pro" appended; the "markdly" row is also
        // owned when markdlyIsPurchased is true. ToList runs the projection once here instead of
        // on every enumeration by the list.
        AppList.ItemsSource = Portfolio
            .Select(app =>
            {
                bool owned = ownsBundle || ents.Contains(app.Slug + "_pro");
                if (app.Slug == "markdly")
                {
                    owned = owned || markdlyIsPurchased;
                }
                return new AppRowVM(this, app.Slug, app.Name, owned);
            })
            .ToList();

        ApplyMoneySurfaceStroke();

        UpsellPitch.Text = TaldaTo.Onboarding.OnboardingCopy.AnnualPitch("Markdly");
        // The upsell is shown only when the bundle entitlement is absent and isPurchasedForUpsell
        // is true; owning the bundle hides it regardless of that flag.
        UpsellPanel.Visibility = (!ownsBundle && isPurchasedForUpsell)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Derives the upsell border from the accent colour and the card's effective background: the
    /// card's own background is flattened onto the SurfaceBrush fill with Over, giving an opaque
    /// colour to pass to StrokeOn.
    /// </summary>
    private void ApplyMoneySurfaceStroke()
    {
        var accent = ParseHex(TaldaTo.Offer.OfferTheme.For("markdly").Accent);
        var cardFill = SolidColorOf(ResolveBrush(this, "SurfaceBrush", Color.FromRgb(0x27, 0x27, 0x2A)));
        var over = SolidColorOf(UpsellCard.Background);
        UpsellCard.BorderBrush = GalviRex.LanvabexMoneyInk.StrokeOn(accent, Over(over, cardFill));
    }

    /// <summary>
    /// Only solid brushes yield a colour; any other brush or null gives Transparent, whose zero
    /// alpha makes Over return the ground colour unchanged.
    /// </summary>
    private static Color SolidColorOf(Brush? brush)
        => brush is SolidColorBrush sc ? sc.Color : Colors.Transparent;

    /// <summary>
    /// Source-over blend of a translucent colour onto a background, returning an opaque colour.
    /// Example: mark R=255 with A=128 over ground R=0 gives 255*128/255 + 0 = 128.
    /// </summary>
    private static Color Over(Color mark, Color ground)
    {
        double a = mark.A / 255.0;
        return Color.FromRgb(
            (byte)Math.Round(mark.R * a + ground.R * (1 - a)),
            (byte)Math.Round(mark.G * a + ground.G * (1 - a)),
            (byte)Math.Round(mark.B * a + ground.B * (1 - a)));
    }

    /// <summary>
    /// Unpacks the helper's integer as 0xRRGGBB, e.g. 0x3366CC gives R=0x33, G=0x66, B=0xCC; bits
    /// above the low 24 are ignored.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        var rgb = TaldaTo.Offer.LanvabexContrast.ParseHex(hex);
        return Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
    }

    private void ManageMarkdly_Click(object sender, RoutedEventArgs e) => ManageMarkdlyRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The target comes from the clicked element's Tag; a missing, non-string or blank Tag raises
    /// nothing.
    /// </summary>
    private void OpenAppPage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string url && !string.IsNullOrWhiteSpace(url))
            OpenAppPageRequested?.Invoke(this, url);
    }

    private void AnnualUpsell_Click(object sender, RoutedEventArgs e) => AnnualUpsellRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Looks up a brush resource on the scope or the application, falling
    /// back to a frozen solid brush of the given color.
    /// </summary>
    private static Brush ResolveBrush(FrameworkElement scope, string key, Color fallback)
    {
        object? raw = null;
        try
        {
            // Searches the scope's resource chain first, then the application's; a key that
            // resolves to something other than a Brush is treated as not found.
            raw = scope.TryFindResource(key) ?? Application.Current?.TryFindResource(key);
        }
        catch
        {
            // Key simply isn't defined on this scope; fall through to fallback.
        }

        if (raw is Brush brush)
            return brush;

        // Freezing makes the fallback read-only, so it can be shared freely, including across
        // threads.
        var solid = new SolidColorBrush(fallback);
        solid.Freeze();
        return solid;
    }
}
