using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace GalviRex;

/// <summary>
/// The trial is over (the WPF twin of 003's LanvabexTrialExpiryChooser): the resolved expiry headline and doors —
/// See offers, and Extend my trial while an extension is still available — with an error line and a Quit line.
/// Extend runs the host's <see cref="ExtendHandler"/> and reports its result through <see cref="ExtendCompleted"/>;
/// a refusal is shown on the error line.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexTrialExpiryChooser : UserControl
{
    private readonly TextBlock appTitle = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock headline = new() { FontSize = 18, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock body = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly Button seeOffers, extend;
    private readonly TextBlock error = new() { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock quitLine = new() { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
    private ResolvedOfferScreens? screens;
    private OfferTheme? appTheme;
    private string? errorMessage;
    /// <summary>
    /// The extension starts unavailable, so Extend stays hidden until the host sets
    /// ExtensionAvailable.
    /// </summary>
    private bool busy, extensionAvailable;

    public event EventHandler? SeeOffersRequested;
    public event EventHandler<TrialExtensionResult>? ExtendCompleted;
    public event EventHandler? QuitRequested;

    public LanvabexTrialExpiryChooser()
    {
        seeOffers = Action("See offers", () => Choose("see_offers", () => SeeOffersRequested?.Invoke(this, EventArgs.Empty)));
        // Fire-and-forget: ExtendAsync catches its own failures, so no exception escapes the
        // click.
        extend = Action("Extend my trial", () => Choose("extend", () => _ = ExtendAsync()));
        var quit = new Hyperlink(new Run("Quit")) { TextDecorations = new TextDecorationCollection() };
        quit.Click += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
        quitLine.Inlines.Add(quit);
        quitLine.Visibility = Visibility.Collapsed;
        var column = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in new UIElement[] { appTitle, headline, body, seeOffers, extend, error, quitLine })
            column.Children.Add(child);
        Content = column;
        Sync();
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => appTitle.Text; set => appTitle.Text = value; }

    public OfferTheme? AppTheme { get => appTheme; set { appTheme = value; Sync(); } }

    public bool ShowQuit { get => quitLine.Visibility == Visibility.Visible; set => quitLine.Visibility = Shown(value); }

    public ResolvedOfferScreens? Screens { get => screens; set { screens = value; Sync(); } }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    public bool ExtensionAvailable { get => extensionAvailable; set { extensionAvailable = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    /// <summary>What Extend my trial runs: the host's call to the account service.</summary>
    public Func<CancellationToken, Task<TrialExtensionResult>>? ExtendHandler { get; set; }

    private async Task ExtendAsync()
    {
        // With no handler set, or a run already in progress, nothing happens. The tap has still
        // been logged by Choose.
        if (ExtendHandler is not { } handler || busy) return;
        // Going busy disables both doors before the await, so a second tap can't start a second
        // call, and the previous error is cleared.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Resumes on the UI thread, because the lines after it touch the controls.
            var result = await handler(CancellationToken.None).ConfigureAwait(true);
            // A refusal still raises ExtendCompleted, so the host learns the result as well as
            // seeing the error line.
            if (!result.Extended) ErrorMessage = "Your trial could not be extended.";
            ExtendCompleted?.Invoke(this, result);
        }
        catch (Exception)
        {
            // A thrown call raises no ExtendCompleted; only the retry message shows.
            ErrorMessage = "Your trial could not be extended. Please try again.";
        }
        finally
        {
            // Always re-enables the doors, whether the call succeeded, was refused or threw.
            IsBusy = false;
        }
    }

    private void Choose(string choice, Action then)
    {
        Journey?.Emit("trial_expiry_choice", ("choice", choice));
        then();
    }

    private void Sync()
    {
        var expiry = screens?.Expiry;
        // Without resolved screens the headline falls back to the built-in text, while the body
        // stays collapsed.
        headline.Text = expiry?.Headline ?? "Your trial has ended";
        body.Text = expiry?.Body ?? "";
        body.Visibility = Shown(!string.IsNullOrEmpty(expiry?.Body));
        if (expiry?.Doors.FirstOrDefault(d => d.Kind == DoorKind.SeeOffers) is { } offersDoor) seeOffers.Content = offersDoor.Label;
        var extendDoor = expiry?.Doors.FirstOrDefault(d => d.Kind == DoorKind.Extend);
        if (extendDoor is not null) extend.Content = extendDoor.Label;
        // Needs both the host's ExtensionAvailable and, when screens are resolved, an Extend door
        // among them.
        extend.Visibility = Shown(extensionAvailable && (expiry is null || extendDoor is not null));
        seeOffers.IsEnabled = extend.IsEnabled = !busy;
        if (appTheme is not null && ColorConverter.ConvertFromString(appTheme.Accent) is Color accent)
            seeOffers.Background = new SolidColorBrush(accent);
        error.Text = errorMessage ?? "";
        error.Visibility = Shown(!string.IsNullOrEmpty(errorMessage));
    }

    private static Button Action(string label, Action click)
    {
        var button = new Button { Content = label, MinHeight = 36, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
