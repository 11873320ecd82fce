using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TaldaTo.Onboarding;

using AnchorRect = TaldaTo.Onboarding.AnchorRect;
using OnboardingCopy = TaldaTo.Onboarding.OnboardingCopy;
using Path = System.Windows.Shapes.Path;

namespace Markdly.Onboarding;

/// <summary>
/// The Markdly coach mark: a dimmed scrim with a rounded spotlight ring around the
/// anchor, and a card with copy, an optional hotkey pill, Continue, step dots, and a
/// Skip link. Spotlight positions are supplied by the host as <see cref="AnchorRect"/>s
/// in this control's own coordinate space.
///
/// The card is laid out by <see cref="GuidedSpotlightGeometry"/>, the shared
/// placement geometry.
///
/// <see cref="StepIndex"/> is 0-based over <see cref="StepCount"/> steps.
/// <see cref="HostIsLight"/> is the host window's paper/night choice; together with
/// <see cref="AppTheme"/> it selects the <see cref="GuidedCardPalette"/>.
/// </summary>
internal sealed class MarkdlyCoachMark : UserControl
{
    private const double CardWidth = 320;
    private const double EdgeMargin = 12;

    private readonly Canvas _canvas;
    private readonly Path _scrim;
    private readonly Border _ring;
    private readonly Border _card;
    private readonly StackPanel _dotsRow;
    private readonly TextBlock _titleLabel;
    private readonly TextBlock _askLabel;
    private readonly Border _hotkeyPill;
    private readonly TextBlock _hotkeyLabel;
    private readonly Button _continueButton;
    private readonly TextBlock _continueLabel;
    private readonly TextBlock _progressLabel;
    private readonly TextBlock _skipHost;
    private readonly Hyperlink _skipLink;
    private readonly Border _successBeat;
    private readonly Path _successCheck;
    private readonly TextBlock _successLabel;
    private readonly TextBlock _successDetail;
    private string? _hotkeyText;
    private string? _successMessage;
    private AnchorRect? _anchorFrame;
    private int _stepIndex;
    private int _stepCount;
    private bool _showSkip;
    private bool _showContinue;
    private string _title = string.Empty;
    private string _ask = string.Empty;
    private string _progressText = string.Empty;
    private IReadOnlyList<AnchorRect> _keepClear = Array.Empty<AnchorRect>();
    private bool _hostIsLight = true;
    private TaldaTo.Offer.OfferTheme _appTheme = TaldaTo.Offer.OfferTheme.For(string.Empty);

    /// <summary>Raised by the Skip link; the owner dismisses the walkthrough.</summary>
    public event EventHandler? SkipRequested;

    /// <summary>Raised by the Continue pill; the owner advances a step or completes.</summary>
    public event EventHandler? ContinueRequested;

    /// <summary>The card/scrim/border palette for the host theme. Recomputed on read so a
    /// flipped <see cref="HostIsLight"/> always reads the matching tint.</summary>
    private GuidedCardPalette Palette => GuidedCardPalette.For(_appTheme, _hostIsLight);

    public MarkdlyCoachMark()
    {
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI");
        // A null Background keeps this control from catching clicks where nothing is drawn. That
        // leaves input on the host when the scrim is not hit-testable.
        Background = null;

        _scrim = new Path();

        _ring = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };

        _dotsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
        _titleLabel = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        _askLabel = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _hotkeyLabel = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Cascadia Mono, Consolas, JetBrains Mono") };
        _hotkeyPill = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 3, 7, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Child = _hotkeyLabel,
            Visibility = Visibility.Collapsed,
        };

        _continueLabel = new TextBlock { Text = "Continue", FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _continueButton = new Button
        {
            Content = _continueLabel,
            Template = PillTemplate(),
            MinHeight = 38,
            Padding = new Thickness(16, 9, 16, 9),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // The button's content is a TextBlock, so the automation name is set explicitly for screen
        // readers.
        AutomationProperties.SetName(_continueButton, "Continue");
        _continueButton.Click += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);

        _progressLabel = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // An empty decoration collection removes the hyperlink's default underline.
        _skipLink = new Hyperlink(new Run("Skip")) { TextDecorations = new TextDecorationCollection() };
        AutomationProperties.SetName(_skipLink, "Skip");
        _skipLink.Click += (_, _) => SkipRequested?.Invoke(this, EventArgs.Empty);
        _skipHost = new TextBlock { FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _skipHost.Inlines.Add(_skipLink);

        Grid footer = new() { Margin = new Thickness(0, EdgeMargin, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_progressLabel, 0);
        Grid.SetColumn(_skipHost, 1);
        footer.Children.Add(_progressLabel);
        footer.Children.Add(_skipHost);

        StackPanel content = new();
        content.Children.Add(_dotsRow);
        content.Children.Add(_titleLabel);
        content.Children.Add(_askLabel);
        content.Children.Add(_hotkeyPill);
        content.Children.Add(_continueButton);
        content.Children.Add(footer);

        _card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = content,
        };

        _canvas = new Canvas();
        // Child order sets the z-order, with the scrim at the bottom, the ring above it and the
        // card on top. Reordering would let the dim layer cover the card.
        _canvas.Children.Add(_scrim);
        _canvas.Children.Add(_ring);
        _canvas.Children.Add(_card);

        // The terminal "Nice." acknowledgment beat: a check, centered over the tour,
        // that ShowSuccessBeatAsync reveals before the host closes the window. Hit-test off
        // so a stray click cannot interrupt the celebration.
        Path check = new()
        {
            Data = Geometry.Parse("M16.7 5.3a1 1 0 0 1 0 1.4l-7.5 7.5a1 1 0 0 1-1.4 0L3.3 9.7a1 1 0 1 1 1.4-1.4l3.1 3.1 6.8-6.8a1 1 0 0 1 1.1-.3z"),
            Width = 26,
            Height = 26,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _successCheck = check;
        _successLabel = new TextBlock
        {
            Text = "Nice.",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        _successDetail = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        StackPanel beatContent = new();
        beatContent.Children.Add(_successCheck);
        beatContent.Children.Add(_successLabel);
        beatContent.Children.Add(_successDetail);
        _successBeat = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 22, 28, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = beatContent,
        };

        Grid root = new();
        // The beat is added after the canvas so it draws above the whole tour. Its centered
        // alignment comes from the Grid, which the Canvas would ignore.
        root.Children.Add(_canvas);
        root.Children.Add(_successBeat);
        Content = root;

        // Every resize recomputes the scrim, hole and card, because the geometry is built in
        // absolute pixels for one size.
        SizeChanged += (_, _) => LayoutSpotlight();
        // This sets the initial brushes. Its trailing layout call returns early because the
        // control has no size yet.
        ApplyVisuals();
    }

    /// <summary>Bold card title for the current step.</summary>
    public string Title
    {
        get => _title;
        set
        {
            _title = value ?? string.Empty;
            ApplyVisuals();
        }
    }

    /// <summary>Body copy for the current step.</summary>
    public string Ask
    {
        get => _ask;
        set
        {
            _ask = value ?? string.Empty;
            ApplyVisuals();
        }
    }

    /// <summary>The monospace shortcut pill's text; hidden while null or empty.</summary>
    public string? HotkeyText
    {
        get => _hotkeyText;
        set
        {
            _hotkeyText = value;
            ApplyVisuals();
        }
    }

    /// <summary>The spotlight hole in this control's coordinate space; null hides the ring and
    /// leaves the scrim out of hit testing.</summary>
    public AnchorRect? AnchorFrame
    {
        get => _anchorFrame;
        set
        {
            _anchorFrame = value;
            LayoutSpotlight();
        }
    }

    /// <summary>Regions the card must not cover.</summary>
    public IReadOnlyList<AnchorRect> KeepClearRects
    {
        get => _keepClear;
        set
        {
            _keepClear = value ?? Array.Empty<AnchorRect>();
            LayoutSpotlight();
        }
    }

    /// <summary>Small left-aligned progress text, e.g. "Step 2 of 6".</summary>
    public string ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value ?? string.Empty;
            ApplyVisuals();
        }
    }

    /// <summary>0-based step index; drives the dots row highlight.</summary>
    public int StepIndex
    {
        get => _stepIndex;
        set
        {
            // Negative indices are floored to 0, and there is no upper bound against StepCount.
            _stepIndex = Math.Max(0, value);
            ApplyVisuals();
        }
    }

    /// <summary>Total step count; 0 hides the dots row.</summary>
    public int StepCount
    {
        get => _stepCount;
        set
        {
            // Negative counts are floored to 0, which hides the dots row.
            _stepCount = Math.Max(0, value);
            ApplyVisuals();
        }
    }

    public bool ShowSkip
    {
        get => _showSkip;
        set
        {
            _showSkip = value;
            ApplyVisuals();
        }
    }

    public bool ShowContinue
    {
        get => _showContinue;
        set
        {
            _showContinue = value;
            ApplyVisuals();
        }
    }

    /// <summary>True when the host window is the paper theme; false for night.</summary>
    public bool HostIsLight
    {
        get => _hostIsLight;
        set
        {
            _hostIsLight = value;
            ApplyVisuals();
        }
    }

    public TaldaTo.Offer.OfferTheme AppTheme
    {
        get => _appTheme;
        set
        {
            // A null theme falls back to the same default the field starts with.
            _appTheme = value ?? TaldaTo.Offer.OfferTheme.For(string.Empty);
            ApplyVisuals();
        }
    }

    /// <summary>The optional detail line under the "Nice." headline of the terminal
    /// acknowledgment beat. Null or blank collapses it. The host sets this before
    /// <see cref="ShowSuccessBeatAsync"/>.</summary>
    public string? SuccessMessage
    {
        get => _successMessage;
        set
        {
            // Whitespace-only text counts as no message, so an empty detail line never takes up
            // space under the headline.
            _successMessage = string.IsNullOrWhiteSpace(value) ? null : value;
            _successDetail.Text = _successMessage ?? string.Empty;
            _successDetail.Visibility = _successMessage is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows the terminal "Nice." acknowledgment beat over the tour, holds it for the shared
    /// celebration duration (<see cref="OnboardingCopy.SuccessBeatDuration"/>), then hides it
    /// and returns. Cancelling skips the wait.
    /// </summary>
    public async Task ShowSuccessBeatAsync(CancellationToken ct)
    {
        _successBeat.Visibility = Visibility.Visible;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the finally block needs in
            // order to touch _successBeat's Visibility.
            await Task.Delay(OnboardingCopy.SuccessBeatDuration, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the owner; finish immediately.
        }
        finally
        {
            // The beat is hidden on both the timed path and the cancelled path. The method
            // therefore always returns with the overlay collapsed.
            _successBeat.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Restyles every bound surface from the current state. Share one palette read so
    /// the scrim, both borders, the ring, all text, and the hole agree with the host theme.</summary>
    private void ApplyVisuals()
    {
        // One palette read per pass keeps every surface on the same theme tint. Palette builds a
        // fresh value on each read.
        var palette = Palette;
        var title = Brush(palette.Title);
        var body = Brush(palette.Body);

        _scrim.Fill = Brush(palette.ScrimArgb);
        // The ring stroke comes from the shared ink helper rather than the palette. A theme change
        // therefore only shows up here when ApplyVisuals runs.
        _ring.BorderBrush = GalviRex.LanvabexMoneyInk.Stroke(_appTheme, TaldaTo.Offer.OfferInkRole.Default, _hostIsLight);
        _ring.Effect = Glow(_appTheme.Accent, 0.45, 22);

        BuildDots(palette);

        _titleLabel.Text = _title;
        _titleLabel.Foreground = title;
        // Whitespace-only text collapses the label, so it leaves no blank line or top margin in
        // the card.
        _titleLabel.Visibility = string.IsNullOrWhiteSpace(_title) ? Visibility.Collapsed : Visibility.Visible;

        _askLabel.Text = _ask;
        _askLabel.Foreground = body;
        _askLabel.Visibility = string.IsNullOrWhiteSpace(_ask) ? Visibility.Collapsed : Visibility.Visible;

        _hotkeyLabel.Text = _hotkeyText ?? string.Empty;
        _hotkeyLabel.Foreground = title;
        _hotkeyPill.Background = Brush(palette.HotkeyFill);
        _hotkeyPill.BorderBrush = Brush(palette.AccentEdge);
        // The pill is hidden for blank text even when the text is not null.
        _hotkeyPill.Visibility = string.IsNullOrWhiteSpace(_hotkeyText) ? Visibility.Collapsed : Visibility.Visible;

        _continueButton.Background = Brush(palette.PrimaryFill);
        _continueLabel.Foreground = Brush(palette.OnPrimary);
        _continueButton.Visibility = _showContinue ? Visibility.Visible : Visibility.Collapsed;

        _progressLabel.Text = _progressText;
        _progressLabel.Foreground = body;
        _progressLabel.Visibility = string.IsNullOrWhiteSpace(_progressText) ? Visibility.Collapsed : Visibility.Visible;

        _skipHost.Foreground = body;
        _skipLink.Foreground = body;
        _skipHost.Visibility = _showSkip ? Visibility.Visible : Visibility.Collapsed;

        _card.Background = Brush(palette.Fill);
        _card.BorderBrush = Brush(palette.BorderArgb);
        // A new shadow is built on every pass, so no Effect instance is shared between the card
        // and the beat.
        _card.Effect = CardShadow();

        _successCheck.Fill = Brush(palette.Success);
        _successLabel.Foreground = title;
        _successDetail.Foreground = body;
        _successBeat.Background = Brush(palette.Fill);
        _successBeat.BorderBrush = Brush(palette.BorderArgb);
        _successBeat.Effect = CardShadow();

        LayoutSpotlight();
    }

    /// <summary>Rebuilds the dots from the current index; a wide dot marks the current step.</summary>
    private void BuildDots(GuidedCardPalette palette)
    {
        _dotsRow.Children.Clear();
        // A zero step count clears and collapses the row, so a stale set of dots never lingers.
        if (_stepCount <= 0)
        {
            _dotsRow.Visibility = Visibility.Collapsed;
            return;
        }

        _dotsRow.Visibility = Visibility.Visible;
        var lit = Brush(palette.DotActive);
        var dormant = Brush(palette.DotIdle);
        for (var i = 0; i < _stepCount; i++)
        {
            // The current step is the only wide dot, while every dot up to and including it is
            // lit, so finished steps stay lit. With StepIndex 1 of 4, the dots are lit-narrow,
            // lit-wide, idle, idle. An index at or past StepCount lights every dot and widens
            // none.
            _dotsRow.Children.Add(new Border
            {
                Width = i == _stepIndex ? 14 : 6,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 5, 0),
                Background = i <= _stepIndex ? lit : dormant,
            });
        }
    }

    /// <summary>Sizes the scrim to the window, turns the anchor hole into a rounded
    /// cutout, draws the ring over that hole, and docks the card where the shared
    /// placement math finds it clear of the anchor and every keep-clear rect.</summary>
    private void LayoutSpotlight()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Before the first layout pass, ActualWidth and ActualHeight are 0. Nothing is placed
        // until then, and the SizeChanged handler reruns this method once a real size exists.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var hole = HoleWithin(width, height);

        // The scrim only takes input while there is a spotlight hole.
        _scrim.IsHitTestVisible = hole is not null;
        // The Exclude geometry leaves the hole unfilled, so clicks inside the spotlight fall
        // through to the anchored control while the dimmed area swallows them. When there is no
        // hole, the scrim is taken out of hit testing entirely, and the null Background set in the
        // constructor lets the whole window receive input.
        _scrim.Data = ScrimGeometry(width, height, hole);

        if (hole is { } h)
        {
            _ring.CornerRadius = new CornerRadius(h.CornerRadius);
            Place(_ring, h.X, h.Y, h.Width, h.Height);
        }
        else
        {
            Hide(_ring);
        }

        PlaceCard(width, height, hole);
    }

    /// <summary>The anchor clamped into the control, as the spotlight hole, or null when
    /// there is no anchor or it lies off-canvas entirely.</summary>
    private AnchorRect? HoleWithin(double width, double height)
    {
        if (_anchorFrame is not { } anchor || anchor.IsEmpty)
        {
            return null;
        }

        // The clamps keep the hole on the canvas. Each edge is clamped to the control, and the far
        // edges can never fall before the near ones. With a width of 800, an anchor at X=-20 with
        // width 60 becomes x=0, right=40. An anchor at X=900 clamps to x=800 and right=800, which
        // has zero width, so it returns null instead of a stray ring.
        var x = Clamp(anchor.X, 0, width);
        var y = Clamp(anchor.Y, 0, height);
        var right = Clamp(anchor.Right, x, width);
        var bottom = Clamp(anchor.Bottom, y, height);
        // A zero or negative span here means the anchor lies wholly outside the control. Returning
        // null is what hides the ring and makes the scrim pass input through.
        if (right - x <= 0 || bottom - y <= 0)
        {
            return null;
        }

        return SpotlightGeometry.HoleFor(new AnchorRect(x, y, right - x, bottom - y, anchor.CornerRadius));
    }

    /// <summary>The control-sized scrim with the spotlight cut out.</summary>
    private static System.Windows.Media.Geometry ScrimGeometry(double width, double height, AnchorRect? hole)
    {
        RectangleGeometry full = new(new Rect(0, 0, width, height));
        if (hole is not { } h)
        {
            return full;
        }

        var radius = h.CornerRadius;
        RectangleGeometry cutout = new(new Rect(h.X, h.Y, h.Width, h.Height), radius, radius);
        return new CombinedGeometry(GeometryCombineMode.Exclude, full, cutout);
    }

    /// <summary>Sizes the card to the control (no narrower than 220) and docks it where the
    /// shared placement math finds it clear of the anchor and every keep-clear rect.</summary>
    private void PlaceCard(double width, double height, AnchorRect? hole)
    {
        // The card is at most 320 wide and keeps a 12-unit margin each side, but never drops below
        // 220. A 300-wide control gives min(320, 276) = 276. A 200-wide control still gets 220,
        // which is wider than the control and leaves the placement math to cope with the overflow.
        var cardWidth = Math.Max(220, Math.Min(CardWidth, width - EdgeMargin * 2));
        _card.Width = cardWidth;

        // Canvas never measures its children against a size, so the card is measured here at its
        // fixed width. This yields the wrapped text height that the placement needs before it can
        // pick a side. Height is floored at 0 so Measure never sees a negative size.
        _card.Measure(new Size(cardWidth, Math.Max(0, height)));
        var desired = _card.DesiredSize;

        // The same margin value is passed for both edge arguments of the shared placement call.
        var placement = GuidedSpotlightGeometry.PlaceCard(width, height, cardWidth, desired.Height, hole, _keepClear, EdgeMargin, EdgeMargin);
        Canvas.SetLeft(_card, placement.X);
        Canvas.SetTop(_card, placement.Y);
    }

    /// <summary>Rounded button chrome taking Background and Padding from the button, content
    /// centred, with a subtle hover fade driven by the template's own trigger.</summary>
    private static ControlTemplate PillTemplate()
    {
        ControlTemplate template = new(typeof(Button));

        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        // Background and Padding are bound to the button, so ApplyVisuals can recolor the pill.
        // Without these bindings the template would ignore the button's own properties.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;

        Trigger hover = new() { Property = IsMouseOverProperty, Value = true };
        // The setter has no target name, so it fades the whole button, label included.
        hover.Setters.Add(new Setter(OpacityProperty, 0.88));
        template.Triggers.Add(hover);

        return template;
    }

    /// <summary>Shared drop shadow for the card and the success beat card.</summary>
    private static DropShadowEffect CardShadow() => new()
    {
        Color = ParseColor("#000000"),
        Opacity = 0.35,
        BlurRadius = 20,
        ShadowDepth = 8,
        Direction = 270,
    };

    /// <summary>Puts an element at a fixed rect inside the canvas, or hides it for a zero rect.</summary>
    private static void Place(FrameworkElement element, double x, double y, double width, double height)
    {
        // A degenerate rect hides the element instead of drawing a zero-size border.
        if (width <= 0 || height <= 0)
        {
            Hide(element);
            return;
        }

        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = width;
        element.Height = height;
        element.Visibility = Visibility.Visible;
    }

    private static void Hide(FrameworkElement element)
    {
        // Zeroing the size as well as collapsing means a stale width or height is not carried into
        // the next Place call.
        element.Width = 0;
        element.Height = 0;
        element.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// When max &lt;= min the result is min, not max, so a collapsed range never yields a right
    /// edge before its left. An example is Clamp(5, 800, 800), which gives 800.
    /// </summary>
    private static double Clamp(double value, double min, double max) => max <= min ? min : Math.Min(Math.Max(value, min), max);

    /// <summary>
    /// ColorConverter throws on a string it cannot parse, so palette values must be valid color
    /// strings.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>A zero-offset, soft accent halo for the spotlight ring.</summary>
    private static DropShadowEffect Glow(string hex, double opacity, double blur) => new()
    {
        Color = ParseColor(hex),
        Opacity = opacity,
        BlurRadius = blur,
        ShadowDepth = 0,
        Direction = 0,
    };
}
