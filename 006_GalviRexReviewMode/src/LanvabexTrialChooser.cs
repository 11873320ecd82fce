using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace GalviRex;

/// <summary>
/// How to start after sign-in (the WPF twin of 003's LanvabexTrialChooser): the resolved chooser's headline and
/// doors — See offers and, when the account may still take one, Try it free — with the account, an error line and
/// Restore purchases / Sign out / Terms / Privacy / Quit.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexTrialChooser : UserControl
{
    private readonly Image icon = new() { Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock appTitle = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock headline = new() { FontSize = 18, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock body = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly Button seeOffers, tryNow, quit;
    private readonly TextBlock error = new() { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly StackPanel accountRow = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock accountLabel = new() { Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center };
    private ResolvedOfferScreens? screens;
    private OfferTheme? appTheme;
    private string? signedInEmail, errorMessage;
    private bool busy, tryNowAvailable = true, shown;

    public event EventHandler? SeeOffersRequested;
    public event EventHandler? TryNowRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? RestorePurchasesRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? TermsRequested;
    public event EventHandler? PrivacyRequested;

    public LanvabexTrialChooser()
    {
        // Both doors go through Choose, so each tap is recorded in the journey before the host's
        // handler runs.
        seeOffers = Action("See offers", () => Choose("see_offers", SeeOffersRequested));
        tryNow = Action("Try it free", () => Choose("try_now", TryNowRequested));
        accountRow.Children.Add(accountLabel);
        accountRow.Children.Add(Link("Use a different account", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        var links = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        links.Children.Add(Link("Restore purchases", () => RestorePurchasesRequested?.Invoke(this, EventArgs.Empty)));
        links.Children.Add(Link("Sign out", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        links.Children.Add(Link("Terms", () => TermsRequested?.Invoke(this, EventArgs.Empty)));
        links.Children.Add(Link("Privacy", () => PrivacyRequested?.Invoke(this, EventArgs.Empty)));
        quit = Link("Quit", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        // Quit stays hidden until the host turns on ShowQuit.
        quit.Visibility = Visibility.Collapsed;
        links.Children.Add(quit);
        var column = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in new UIElement[] { icon, appTitle, headline, body, seeOffers, tryNow, error, accountRow, links })
            column.Children.Add(child);
        Content = column;
        // Loaded fires again each time the control re-enters the visual tree, so the flag limits
        // the shown event to once per instance.
        Loaded += (_, _) =>
        {
            if (shown) return;
            shown = true;
            Journey?.EmitTrialChooserShown(false);
        };
        // Without Screens yet, both doors show with their built-in labels.
        Sync();
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => appTitle.Text; set => appTitle.Text = value; }

    public ImageSource? AppIcon
    {
        get => icon.Source;
        set { icon.Source = value; icon.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    public OfferTheme? AppTheme { get => appTheme; set { appTheme = value; Sync(); } }

    public bool ShowQuit { get => quit.Visibility == Visibility.Visible; set => quit.Visibility = Shown(value); }

    /// <summary>The resolved chooser copy: headline, body and which doors it opens.</summary>
    public ResolvedOfferScreens? Screens { get => screens; set { screens = value; Sync(); } }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    /// <summary>Whether the account can still start a no-card trial.</summary>
    public bool TryNowAvailable { get => tryNowAvailable; set { tryNowAvailable = value; Sync(); } }

    public string? SignedInEmail { get => signedInEmail; set { signedInEmail = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    private void Choose(string choice, EventHandler? handler)
    {
        // Emitted first, so the choice is logged even if the handler throws or replaces the
        // screen.
        Journey?.Emit("trial_chooser_choice", ("choice", choice));
        handler?.Invoke(this, EventArgs.Empty);
    }

    private void Sync()
    {
        var chooser = screens?.Chooser;
        headline.Text = chooser?.Headline ?? "";
        body.Text = chooser?.Body ?? "";
        headline.Visibility = Shown(!string.IsNullOrEmpty(chooser?.Headline));
        body.Visibility = Shown(!string.IsNullOrEmpty(chooser?.Body));
        var offersDoor = chooser?.Doors.FirstOrDefault(d => d.Kind == DoorKind.SeeOffers);
        var tryDoor = chooser?.Doors.FirstOrDefault(d => d.Kind == DoorKind.TryNow);
        // A label is replaced only when the resolved door exists. A door missing from later
        // Screens keeps its old label, but it is hidden below.
        if (offersDoor is not null) seeOffers.Content = offersDoor.Label;
        if (tryDoor is not null) tryNow.Content = tryDoor.Label;
        // Without resolved screens both doors stand; with them, only the doors they name.
        seeOffers.Visibility = Shown(chooser is null || offersDoor is not null);
        // TryNowAvailable false hides Try it free even when the resolved screens name that door.
        tryNow.Visibility = Shown(tryNowAvailable && (chooser is null || tryDoor is not null));
        // Busy disables only the two doors. The account and footer links stay live.
        seeOffers.IsEnabled = tryNow.IsEnabled = !busy;
        // The accent is a WPF colour string such as "#3B6EF5" and paints only See offers.
        if (appTheme is not null && ColorConverter.ConvertFromString(appTheme.Accent) is Color accent)
            seeOffers.Background = new SolidColorBrush(accent);
        error.Text = errorMessage ?? "";
        error.Visibility = Shown(!string.IsNullOrEmpty(errorMessage));
        accountLabel.Text = signedInEmail is null ? "" : $"Signed in as {signedInEmail}";
        // A null or empty email hides the whole row, including Use a different account.
        accountRow.Visibility = Shown(!string.IsNullOrEmpty(signedInEmail));
    }

    private static Button Action(string label, Action click)
    {
        var button = new Button { Content = label, MinHeight = 36, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Button Link(string label, Action click)
    {
        var button = new Button { Content = label, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(8, 8, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
