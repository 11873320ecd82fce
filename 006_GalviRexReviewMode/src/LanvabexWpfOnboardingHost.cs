using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace GalviRex;

/// <summary>
/// The WPF host of the guided first run (the twin of 003's LanvabexGtkOnboardingHost): it keeps the app's
/// anchor elements, answers their frames in the container's coordinates, and shows each step as a card on the
/// container until the step is done, skipped, dismissed or cancelled. The flow may call from any thread; element
/// work goes through the container's dispatcher.
/// </summary>
public sealed class LanvabexWpfOnboardingHost : IOnboardingHost
{
    /// <summary>
    /// How long a success message stays up before it is taken down, unless cancellation ends it
    /// sooner.
    /// </summary>
    private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(1200);
    private const double Gap = 12;
    private readonly Panel _container;
    private readonly Window? _window;
    private readonly OfferTheme _theme;
    /// <summary>
    /// Ids match case-sensitively. Registering an id again replaces its element and radius.
    /// </summary>
    private readonly Dictionary<string, (FrameworkElement Element, double CornerRadius)> _anchors = new(StringComparer.Ordinal);
    private Border? _current;
    private TaskCompletionSource<ExperienceStepOutcome>? _pending;

    public LanvabexWpfOnboardingHost(Panel container, Window? window, OfferTheme theme)
    {
        _container = container;
        _window = window;
        _theme = theme;
    }

    /// <summary>The host surface's light/dark choice; null is light.</summary>
    public bool? HostIsLight { get; set; }

    public void RegisterAnchor(string id, FrameworkElement element, double cornerRadius = 0) => _anchors[id] = (element, cornerRadius);

    public bool UnregisterAnchor(string id) => _anchors.Remove(id);

    public void ClearAnchors() => _anchors.Clear();

    /// <summary>
    /// Posted rather than awaited, so the caller returns at once. Without a window it does nothing.
    /// </summary>
    public void Resize(OnboardingStepSize size) => _container.Dispatcher.BeginInvoke(() =>
    {
        if (_window is null) return;
        var area = SystemParameters.WorkArea;
        var preferred = LanvabexOfferWindowSizer.Preferred(area.Width, area.Height, LanvabexOfferWindowSizer.ToWindowStep(size));
        _window.Width = preferred.Width;
        _window.Height = preferred.Height;
    });

    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        // An unknown id is answered without going to the dispatcher.
        if (!anchor.HasValue || !_anchors.TryGetValue(anchor.Id, out var entry)) return null;
        // Invoke blocks the calling thread until the UI thread has read the element, because
        // layout state can't be read off that thread.
        return _container.Dispatcher.Invoke(() =>
        {
            var element = entry.Element;
            // A hidden or detached element has no frame here, and TranslatePoint needs the element
            // inside the container to give container coordinates.
            if (!element.IsVisible || !element.IsDescendantOf(_container)) return (AnchorRect?)null;
            var origin = element.TranslatePoint(new Point(0, 0), _container);
            return new AnchorRect(origin.X, origin.Y, element.ActualWidth, element.ActualHeight, entry.CornerRadius);
        });
    }

    public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        // Continuations run asynchronously, so completing from a button click doesn't run the
        // flow's next step inline on the UI thread.
        var done = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var card = await _container.Dispatcher.InvokeAsync(() =>
        {
            // A guided step is finished by doing what it asks; the others by their Continue.
            var shown = context.Step switch
            {
                GuidedExperienceStep g => Show(context, g.Title, g.Ask, g.Hotkey.HasValue ? g.Hotkey.Display : null, null, done),
                CardExperienceStep c => Show(context, c.Title, c.Body, null, c.ActionLabel ?? "Continue", done),
                PermissionExperienceStep p => Show(context, p.Headline, p.Body, null, "Continue", done),
                _ => Show(context, "", "", null, "Continue", done),
            };
            // Kept so that Dismiss can end a step that is still waiting.
            _pending = done;
            return shown;
        });
        // Cancellation completes the step as Aborted instead of throwing into the flow.
        using var registration = ct.Register(() => done.TrySetResult(ExperienceStepOutcome.Aborted));
        try
        {
            return await done.Task.ConfigureAwait(false);
        }
        finally
        {
            // The card comes down whatever the outcome. Remove forgets it as current only if no
            // newer card has replaced it.
            _ = _container.Dispatcher.BeginInvoke(() => Remove(card));
        }
    }

    public async Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(context.SuccessMessage)) return;
        // With no completion source and no Continue label, the success card has no buttons.
        var beat = await _container.Dispatcher.InvokeAsync(() => Show(context, "✓", context.SuccessMessage, null, null, null));
        try
        {
            // A cancelled delay just ends the beat early; the card is still removed.
            await Task.Delay(SuccessBeat, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _ = _container.Dispatcher.BeginInvoke(() => Remove(beat));
        }
    }

    /// <summary>Takes the current card down; a step still waiting ends as aborted.</summary>
    public void Dismiss() => _container.Dispatcher.BeginInvoke(() =>
    {
        _pending?.TrySetResult(ExperienceStepOutcome.Aborted);
        if (_current is not null) Remove(_current);
    });

    private Border Show(ExperienceStepContext context, string title, string text, string? hotkey, string? continueLabel,
        TaskCompletionSource<ExperienceStepOutcome>? done)
    {
        // Only one card is on the container at a time.
        if (_current is not null) Remove(_current);
        var palette = GuidedCardPalette.For(_theme, HostIsLight ?? true);
        var stack = new StackPanel();
        foreach (var (line, brush, size) in new[] { (context.ProgressText, palette.Body, 11.0), (title, palette.Title, 15.0), (text, palette.Body, 13.0) })
            stack.Children.Add(new TextBlock { Text = line, Foreground = Brush(brush), FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        if (hotkey is not null)
            stack.Children.Add(new Border
            {
                Background = Brush(palette.HotkeyFill), BorderBrush = Brush(palette.AccentEdge), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = hotkey, Foreground = Brush(palette.Title) },
            });
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Skip appears only on optional steps, and only on cards that have a step to complete.
        if (context.Optional && done is not null)
            footer.Children.Add(Button("Skip", null, palette.Title, () => done.TrySetResult(ExperienceStepOutcome.Skipped)));
        if (continueLabel is not null && done is not null)
            footer.Children.Add(Button(continueLabel, palette.PrimaryFill, palette.OnPrimary, () => done.TrySetResult(ExperienceStepOutcome.Completed)));
        stack.Children.Add(footer);
        var card = new Border
        {
            Width = 300, Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Background = Brush(palette.Fill), BorderBrush = Brush(palette.BorderArgb), Child = stack,
        };
        Place(card, context.Anchor);
        _container.Children.Add(card);
        _current = card;
        return card;
    }

    // Beside an anchor the card sits below it (above when there is no room), else centred.
    private void Place(Border card, AnchorRect? anchor)
    {
        if (anchor is not { } a)
        {
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Center;
            return;
        }
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.VerticalAlignment = VerticalAlignment.Top;
        // Measured first because the card isn't laid out yet, and the above-or-below choice needs
        // its height.
        card.Measure(new Size(card.Width, double.PositiveInfinity));
        var height = _container.ActualHeight;
        // A container with zero height has not been laid out, so the card goes below. For example,
        // with Bottom 100, a card 120 high and a container 300 high, 100 + 12 + 120 = 232 fits, so
        // the card's top is at 112. In a container 200 high it goes above instead.
        var below = height <= 0 || a.Bottom + Gap + card.DesiredSize.Height <= height;
        // Max keeps the card at least Gap (12) from the container's left and top edges, even when
        // an anchor sits near an edge or above the top.
        card.Margin = new Thickness(Math.Max(Gap, a.X), Math.Max(Gap, below ? a.Bottom + Gap : a.Y - Gap - card.DesiredSize.Height), Gap, 0);
    }

    private void Remove(Border card)
    {
        _container.Children.Remove(card);
        if (ReferenceEquals(_current, card)) _current = null;
    }

    private static Button Button(string label, string? fill, string ink, Action click)
    {
        var button = new Button { Content = label, Foreground = Brush(ink), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        button.Background = fill is null ? Brushes.Transparent : Brush(fill);
        button.Click += (_, _) => click();
        return button;
    }

    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
