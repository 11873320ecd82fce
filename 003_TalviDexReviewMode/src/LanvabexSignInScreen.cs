using System;
using Gtk;
using TaldaTo.Onboarding;
using ProviderHint = TaldaTo.OAuthClient.ProviderHint;

namespace TalviDex;

/// <summary>
/// The sign-in door: app mark, name and value line, the provider buttons and the legal line.
/// It mirrors the state it is given: busy (spinner, busy text, Cancel), offline (Retry), an
/// error line, and a signed-in account (Continue to plans / Use a different account).
/// </summary>
public sealed class LanvabexSignInScreen : Box
{
    private readonly Image icon = Image.New();
    private readonly Label title = GtkUi.Text("", "title-1");
    private readonly Label valueLine = GtkUi.Text("", "muted");
    private readonly LanvabexProviderButtons providers;
    private readonly Box busyRow = GtkUi.Box(Orientation.Horizontal, 8);
    private readonly Label busyLabel = GtkUi.Text("", "muted");
    private readonly Box offlineBox = GtkUi.Box(Orientation.Vertical, 8);
    private readonly Box accountBox = GtkUi.Box(Orientation.Vertical, 8);
    private readonly Label accountLabel = GtkUi.Text("");
    private readonly Label error = GtkUi.Text("", "error");
    private readonly Label legal = GtkUi.Text("", "muted");
    private string? termsUri, privacyUri, signedInEmail, errorMessage;
    private bool busy, offline;

    public event EventHandler<ProviderHint>? ProviderTapped;
    public event EventHandler? RetryRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;

    public LanvabexSignInScreen(LanvabexProviderButtonStyle style) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Valign = Align.Center;
        Halign = Align.Center;
        WidthRequest = 340;
        providers = new LanvabexProviderButtons(style);
        // Re-raised with this screen as the sender.
        providers.ProviderTapped += (_, hint) => ProviderTapped?.Invoke(this, hint);

        var spinner = Spinner.New();
        // The spinner runs all the time. Only the visibility of busyRow shows or hides it.
        spinner.Start();
        busyRow.Halign = Align.Center;
        busyRow.Append(spinner);
        busyRow.Append(busyLabel);
        busyRow.Append(GtkUi.Cta("Cancel", "flat", () => CancelRequested?.Invoke(this, EventArgs.Empty)));

        offlineBox.Append(GtkUi.Text("You're offline. Check your connection, then try again."));
        offlineBox.Append(GtkUi.Cta("Retry", "cta-default", () => RetryRequested?.Invoke(this, EventArgs.Empty)));

        accountBox.Append(accountLabel);
        accountBox.Append(GtkUi.Cta("Continue to plans", "cta-default", () => ContinueToPlansRequested?.Invoke(this, EventArgs.Empty)));
        accountBox.Append(GtkUi.Cta("Use a different account", "flat", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));

        // Append order is the layout order: account box above providers, then busy row, offline
        // notice, error and legal line.
        foreach (var child in new Widget[] { icon, title, valueLine, accountBox, providers, busyRow, offlineBox, error, legal })
            Append(child);
        // Both start empty: no app mark and a legal line with no links, until the properties are
        // set.
        GtkUi.SetAppMark(icon, null);
        GtkUi.SetLegal(legal, null, null);
        // Emitted on first map, not in the constructor. This way a Journey assigned after
        // construction still gets the event, and only once.
        GtkUi.OnFirstMap(this, () => Journey?.EmitLoginScreenShown());
        // Applies the initial state: busy row, offline notice, account box and error start hidden.
        Sync();
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => title.GetText(); set => title.SetText(value); }

    public string ValueLine { get => valueLine.GetText(); set => valueLine.SetText(value); }

    public Gdk.Texture? AppIcon { set => GtkUi.SetAppMark(icon, value); }

    /// <summary>
    /// Setting either URI rebuilds the legal line with both current values.
    /// </summary>
    public string? TermsUri { get => termsUri; set { termsUri = value; GtkUi.SetLegal(legal, termsUri, privacyUri); } }

    public string? PrivacyUri { get => privacyUri; set { privacyUri = value; GtkUi.SetLegal(legal, termsUri, privacyUri); } }

    public string BusyText { get => busyLabel.GetText(); set => busyLabel.SetText(value); }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    public bool IsOffline { get => offline; set { offline = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    /// <summary>An account already signed in: the screen offers to go on with it instead of the providers.</summary>
    public string? SignedInEmail { get => signedInEmail; set { signedInEmail = value; Sync(); } }

    /// <summary>
    /// Priority rules. Signed in hides the providers entirely. Busy shows the busy row and hides
    /// the account box and the offline notice. Offline or busy keeps the providers visible but
    /// disables them. The error line shows whenever there is text.
    /// </summary>
    private void Sync()
    {
        bool signedIn = !string.IsNullOrEmpty(signedInEmail);
        accountLabel.SetText(signedIn ? $"Signed in as {signedInEmail}" : "");
        // With an account signed in and busy, neither the account box nor the providers show; only
        // the busy row does.
        accountBox.Visible = signedIn && !busy;
        providers.Visible = !signedIn;
        providers.IsBusy = busy || offline;
        busyRow.Visible = busy;
        offlineBox.Visible = offline && !busy;
        error.SetText(errorMessage ?? "");
        error.Visible = !string.IsNullOrEmpty(errorMessage);
    }
}
