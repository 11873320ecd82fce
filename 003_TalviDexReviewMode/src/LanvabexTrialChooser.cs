using System;
using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace TalviDex;

/// <summary>
/// How to start after sign-in: the resolved chooser's headline and doors — See offers (cta-loud)
/// and, when the account may still take one, Try it free (cta-ghost) — with the account, an error
/// line and Restore purchases / Sign out / Terms / Privacy / Quit.
/// </summary>
public sealed class LanvabexTrialChooser : Box
{
    private readonly Image icon = Image.New();
    private readonly Label appTitle = GtkUi.Text("", "title-1");
    private readonly Label headline = GtkUi.Text("", "title-2");
    private readonly Label body = GtkUi.Text("", "muted");
    private readonly Button seeOffers, tryNow, quit;
    private readonly Spinner spinner = Spinner.New();
    private readonly Label error = GtkUi.Text("", "error");
    private readonly Box accountRow = GtkUi.Box(Orientation.Horizontal, 8);
    private readonly Label accountLabel = GtkUi.Text("", "muted");
    private ResolvedOfferScreens? screens;
    private string? signedInEmail, errorMessage;
    /// <summary>
    /// Try it free shows by default and is hidden only when TryNowAvailable is set to false.
    /// </summary>
    private bool busy, tryNowAvailable = true;

    public event EventHandler? SeeOffersRequested;
    public event EventHandler? TryNowRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? RestorePurchasesRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? TermsRequested;
    public event EventHandler? PrivacyRequested;

    public LanvabexTrialChooser(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Valign = Align.Center;
        Halign = Align.Center;
        WidthRequest = 360;
        // Both doors go through Choose, so the choice is logged before the request event is
        // raised.
        seeOffers = GtkUi.Accent(GtkUi.Cta("See offers", "cta-loud", () => Choose("see_offers", SeeOffersRequested)), theme.Accent);
        tryNow = GtkUi.Cta("Try it free", "cta-ghost", () => Choose("try_now", TryNowRequested));
        accountRow.Halign = Align.Center;
        accountRow.Append(accountLabel);
        accountRow.Append(GtkUi.Cta("Use a different account", "flat", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        var links = GtkUi.Box(Orientation.Horizontal, 4);
        links.Halign = Align.Center;
        links.Append(GtkUi.Cta("Restore purchases", "flat", () => RestorePurchasesRequested?.Invoke(this, EventArgs.Empty)));
        links.Append(GtkUi.Cta("Sign out", "flat", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        links.Append(GtkUi.Cta("Terms", "flat", () => TermsRequested?.Invoke(this, EventArgs.Empty)));
        links.Append(GtkUi.Cta("Privacy", "flat", () => PrivacyRequested?.Invoke(this, EventArgs.Empty)));
        quit = GtkUi.Cta("Quit", "flat", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        links.Append(quit);
        spinner.Start();
        foreach (var child in new Widget[] { icon, appTitle, headline, body, seeOffers, tryNow, spinner, error, accountRow, links })
            Append(child);
        GtkUi.SetAppMark(icon, null);
        quit.Visible = false;
        // Emitted once, on first map, so a Journey set after construction still records it.
        GtkUi.OnFirstMap(this, () => Journey?.EmitTrialChooserShown(false));
        Sync();
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => appTitle.GetText(); set => appTitle.SetText(value); }

    public Gdk.Texture? AppIcon { set => GtkUi.SetAppMark(icon, value); }

    public bool ShowQuit { get => quit.Visible; set => quit.Visible = value; }

    /// <summary>The resolved chooser copy: headline, body and which doors it opens.</summary>
    public ResolvedOfferScreens? Screens { get => screens; set { screens = value; Sync(); } }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    /// <summary>Whether the account can still start a no-card trial.</summary>
    public bool TryNowAvailable { get => tryNowAvailable; set { tryNowAvailable = value; Sync(); } }

    public string? SignedInEmail { get => signedInEmail; set { signedInEmail = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    private void Choose(string choice, EventHandler? handler)
    {
        // Logged before the handler runs, so the choice is recorded whatever the handler then
        // does.
        Journey?.Emit("trial_chooser_choice", ("choice", choice));
        handler?.Invoke(this, EventArgs.Empty);
    }

    private void Sync()
    {
        var chooser = screens?.Chooser;
        headline.SetText(chooser?.Headline ?? "");
        body.SetText(chooser?.Body ?? "");
        headline.Visible = !string.IsNullOrEmpty(chooser?.Headline);
        body.Visible = !string.IsNullOrEmpty(chooser?.Body);
        // Only the first door of each kind counts. Later duplicates are ignored.
        var offersDoor = chooser?.Doors.FirstOrDefault(d => d.Kind == DoorKind.SeeOffers);
        var tryDoor = chooser?.Doors.FirstOrDefault(d => d.Kind == DoorKind.TryNow);
        // Without a matching door, a button keeps its previous label, not necessarily its default
        // one.
        if (offersDoor is not null) seeOffers.SetLabel(offersDoor.Label);
        if (tryDoor is not null) tryNow.SetLabel(tryDoor.Label);
        // Without resolved screens both doors stand; with them, only the doors they name.
        seeOffers.Visible = chooser is null || offersDoor is not null;
        // Try it free also needs the account to still be eligible, whatever the screens name.
        tryNow.Visible = tryNowAvailable && (chooser is null || tryDoor is not null);
        // Busy disables only the two doors. Account, restore, sign-out, legal and quit stay
        // usable.
        seeOffers.Sensitive = tryNow.Sensitive = !busy;
        spinner.Visible = busy;
        error.SetText(errorMessage ?? "");
        error.Visible = !string.IsNullOrEmpty(errorMessage);
        // Null clears the label and empty hides the row. Either way no account line shows.
        accountLabel.SetText(signedInEmail is null ? "" : $"Signed in as {signedInEmail}");
        accountRow.Visible = !string.IsNullOrEmpty(signedInEmail);
    }
}
