using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ProviderHint = TaldaTo.OAuthClient.ProviderHint;

namespace GalviRex;

/// <summary>
/// The sign-in door: app mark, name and value line, the provider buttons and the legal line.
/// It mirrors the state it is given: busy (busy text, Cancel), offline (Retry), an error line,
/// and a signed-in account (Continue to plans / Use a different account).
/// </summary>
/// <remarks>The provider buttons are registered under the name "ProviderButtons", so a host can find them with FindName.</remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexSignInScreen : UserControl
{
    private readonly Image icon = new() { Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock title = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock valueLine = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 16) };
    private readonly LanvabexProviderButtons providers = new();
    private readonly StackPanel busyRow = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock busyLabel = new() { Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel offlineBox = new();
    private readonly StackPanel accountBox = new();
    private readonly TextBlock accountLabel = new() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock error = new() { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock legal = new() { Opacity = 0.72, FontSize = 11, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
    private Uri? termsUri, privacyUri;
    private string? signedInEmail, errorMessage;
    private bool busy, offline;

    public event EventHandler<ProviderHint>? ProviderTapped;
    public event EventHandler? RetryRequested;
    public event EventHandler? SignInCancelRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;

    public LanvabexSignInScreen()
    {
        // RegisterName needs a name scope to register into. This control gets its own, so
        // "ProviderButtons" is found under it rather than in a host's scope.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName("ProviderButtons", providers);
        providers.ProviderTapped += (_, hint) => ProviderTapped?.Invoke(this, hint);

        busyRow.Children.Add(busyLabel);
        // Cancel sits beside the busy text in the same row, so it is shown and hidden together
        // with it.
        busyRow.Children.Add(Link("Cancel", () => SignInCancelRequested?.Invoke(this, EventArgs.Empty)));
        offlineBox.Children.Add(new TextBlock { Text = "You're offline. Check your connection, then try again.", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        offlineBox.Children.Add(Action("Retry", () => RetryRequested?.Invoke(this, EventArgs.Empty)));
        accountBox.Children.Add(accountLabel);
        accountBox.Children.Add(Action("Continue to plans", () => ContinueToPlansRequested?.Invoke(this, EventArgs.Empty)));
        accountBox.Children.Add(Link("Use a different account", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));

        var column = new StackPanel { Width = 340, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The order here is the stacking order: the signed-in account box sits above the provider
        // buttons that it replaces.
        foreach (var child in new UIElement[] { icon, title, valueLine, accountBox, providers, busyRow, offlineBox, error, legal })
            column.Children.Add(child);
        Content = column;
        // Sets the first visibilities. With no state set, the provider buttons are shown and the
        // account box, busy row, offline box and error line are collapsed.
        Sync();
    }

    public string AppName { get => title.Text; set => title.Text = value; }

    public string ValueLine { get => valueLine.Text; set => valueLine.Text = value; }

    public ImageSource? AppIcon
    {
        get => icon.Source;
        // A null icon is collapsed, so it leaves no 64-pixel gap and no margin above the title.
        set { icon.Source = value; icon.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    public LanvabexProviderButtonStyle ProviderStyle { get => providers.ProviderStyle; set => providers.ProviderStyle = value; }

    public Uri? TermsUri { get => termsUri; set { termsUri = value; SyncLegal(); } }

    public Uri? PrivacyUri { get => privacyUri; set { privacyUri = value; SyncLegal(); } }

    public string BusyText { get => busyLabel.Text; set => busyLabel.Text = value; }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    public bool IsOffline { get => offline; set { offline = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    /// <summary>An account already signed in: the screen offers to go on with it instead of the providers.</summary>
    public string? SignedInEmail { get => signedInEmail; set { signedInEmail = value; Sync(); } }

    /// <summary>
    /// Rebuilds every visible part from the flags, so the setters can be called in any order. An
    /// empty email counts as not signed in.
    /// </summary>
    private void Sync()
    {
        var signedIn = !string.IsNullOrEmpty(signedInEmail);
        accountLabel.Text = signedIn ? $"Signed in as {signedInEmail}" : "";
        // While busy, the account box gives way to the busy row, so Continue can't be pressed
        // twice.
        accountBox.Visibility = Shown(signedIn && !busy);
        providers.Visibility = Shown(!signedIn);
        // Offline also disables the providers, which leaves Retry as the only way forward until
        // the host clears IsOffline.
        providers.IsBusy = busy || offline;
        busyRow.Visibility = Shown(busy);
        // The busy row takes precedence: being offline while busy shows only the busy text and
        // Cancel.
        offlineBox.Visibility = Shown(offline && !busy);
        error.Text = errorMessage ?? "";
        error.Visibility = Shown(!string.IsNullOrEmpty(errorMessage));
    }

    private void SyncLegal() => FillLegal(legal, termsUri, privacyUri);

    /// <summary>The legal line under a screen's buttons: links to whichever of the two pages is known.</summary>
    internal static void FillLegal(TextBlock legal, Uri? termsUri, Uri? privacyUri)
    {
        // The line is rebuilt from scratch on every change, so setting a URI twice does not repeat
        // the text.
        legal.Inlines.Clear();
        // With neither page known, the line stays empty.
        if (termsUri is null && privacyUri is null) return;
        legal.Inlines.Add("By continuing you agree to the ");
        // With only the privacy page known, it reads "By continuing you agree to the Privacy
        // Policy."
        if (termsUri is not null) legal.Inlines.Add(Web("Terms", termsUri));
        if (termsUri is not null && privacyUri is not null) legal.Inlines.Add(" and ");
        if (privacyUri is not null) legal.Inlines.Add(Web("Privacy Policy", privacyUri));
        legal.Inlines.Add(".");
    }

    private static Hyperlink Web(string text, Uri uri)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = uri };
        // Only the page's own https or http address is handed to the shell.
        link.RequestNavigate += (_, e) =>
        {
            if (e.Uri.Scheme is "https" or "http")
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        };
        return link;
    }

    private static Button Action(string label, Action click)
    {
        var button = new Button { Content = label, MinHeight = 36, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Button Link(string label, Action click)
    {
        var button = new Button { Content = label, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
