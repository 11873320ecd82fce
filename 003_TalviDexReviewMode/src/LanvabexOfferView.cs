using System;
using System.Collections.Generic;
using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>
/// The offer cards with their headline, a status line and Restore purchases / Sign out. A card's
/// button raises <see cref="SlotPurchaseRequested"/>; while busy no card takes a tap and the busy
/// slot shows a spinner; while activating the activation scrim covers the cards. The offers page,
/// final paywall and nudge build on it.
/// </summary>
public class LanvabexOfferView : Box
{
    private readonly Label appCaption = GtkUi.Text("", "muted");
    private readonly Label headline = GtkUi.Text("", "title-1");
    private readonly Label subhead = GtkUi.Text("", "muted");
    private readonly Box accountRow = GtkUi.Box(Orientation.Horizontal, 8);
    private readonly Label accountLabel = GtkUi.Text("", "muted");
    private readonly Button quit;
    private readonly Box footer = GtkUi.Box(Orientation.Horizontal, 8);
    private string? signedInEmail;
    private readonly Label status = GtkUi.Text("", "muted");
    private readonly Box cards = GtkUi.Box(Orientation.Horizontal, 12);
    private readonly LanvabexActivationOverlay activation;
    /// <summary>
    /// Each card's slot, button and spinner, so Sync can reach them without walking the widget
    /// tree. This list is cleared together with the cards whenever Slots is set.
    /// </summary>
    private readonly List<(OfferSlot Slot, Button Cta, Spinner Spinner)> ctas = new();
    private bool busy;
    private OfferSlot? busySlot;

    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;
    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? QuitRequested;
    public event Action? ContinueInBackgroundRequested;

    public LanvabexOfferView(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        Theme = theme;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Content = GtkUi.Box(Orientation.Vertical, 12);
        Content.MarginStart = Content.MarginEnd = Content.MarginTop = Content.MarginBottom = 24;
        cards.Halign = Align.Center;
        cards.Homogeneous = true;
        footer.Halign = Align.Center;
        footer.Append(GtkUi.Cta("Restore purchases", "flat", () => SyncPurchasesRequested?.Invoke(this, EventArgs.Empty)));
        footer.Append(GtkUi.Cta("Sign out", "flat", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        quit = GtkUi.Cta("Quit", "flat", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        // Stays hidden until a host sets ShowQuit.
        quit.Visible = false;
        footer.Append(quit);
        accountRow.Halign = Align.Center;
        accountRow.Append(accountLabel);
        accountRow.Append(GtkUi.Cta("Use a different account", "flat", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        accountRow.Visible = false;
        foreach (var child in new Widget[] { appCaption, headline, subhead, cards, status, accountRow, footer })
            Content.Append(child);
        // The activation scrim is an overlay on Content, so when shown it covers the cards and the
        // footer. Only Activating toggles it; it does not touch IsBusy.
        activation = new LanvabexActivationOverlay(theme) { Header = "Activating your purchase…" };
        activation.ContinueInBackgroundRequested += () => ContinueInBackgroundRequested?.Invoke();
        var overlay = Overlay.New();
        overlay.Vexpand = true;
        overlay.SetChild(Content);
        overlay.AddOverlay(activation);
        Append(overlay);
        // These three start hidden. Their setters show them again only for non-empty text.
        status.Visible = false;
        subhead.Visible = false;
        appCaption.Visible = false;
    }

    protected OfferTheme Theme { get; }

    /// <summary>The column the cards sit in; subclasses add their own rows to it.</summary>
    protected Box Content { get; }

    public LanvabexJourney? Journey { get; set; }

    public string AppName
    {
        get => appCaption.GetText();
        set { appCaption.SetText(value); appCaption.Visible = !string.IsNullOrEmpty(value); }
    }

    public bool ShowQuit { get => quit.Visible; set => quit.Visible = value; }

    public string? SignedInEmail
    {
        get => signedInEmail;
        set
        {
            signedInEmail = value;
            // A null email clears the label. An empty string leaves "Signed in as " in the label,
            // but the row is hidden either way.
            accountLabel.SetText(value is null ? "" : $"Signed in as {value}");
            accountRow.Visible = !string.IsNullOrEmpty(value);
        }
    }

    public string Headline { get => headline.GetText(); set => headline.SetText(value); }

    public string? Subhead
    {
        get => subhead.GetText();
        set { subhead.SetText(value ?? ""); subhead.Visible = !string.IsNullOrEmpty(value); }
    }

    /// <summary>
    /// Set-only. Every assignment throws away all cards and builds them again from the copies.
    /// </summary>
    public IReadOnlyList<OfferSlotCopy> Slots
    {
        set
        {
            // Always takes the first child again instead of stepping to a sibling, so removal
            // never follows a link out of a widget that was just detached.
            for (var child = cards.GetFirstChild(); child is not null; child = cards.GetFirstChild())
                cards.Remove(child);
            ctas.Clear();
            foreach (var copy in value) cards.Append(Card(copy));
            // New buttons come out sensitive and with running spinners. Sync applies the current
            // busy state to them at once.
            Sync();
        }
    }

    /// <summary>
    /// Busy disables every card's button. BusySlot only decides which card shows the spinner.
    /// </summary>
    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    public OfferSlot? BusySlot { get => busySlot; set { busySlot = value; Sync(); } }

    public string? StatusMessage
    {
        get => status.GetText();
        set { status.SetText(value ?? ""); status.Visible = !string.IsNullOrEmpty(value); }
    }

    public bool Activating { get => activation.Visible; set => activation.Visible = value; }

    /// <summary>Shows a resolved screen's headline and body over the copies of its cards.</summary>
    protected void Apply(string headline, string? body, IReadOnlyList<ResolvedOfferCard> offerCards)
    {
        Headline = headline;
        Subhead = body;
        // Setting Slots rebuilds every card, so set Headline and Subhead in any order but expect
        // the cards to be new widgets.
        Slots = OfferCardSet.Copies(offerCards);
    }

    private Widget Card(OfferSlotCopy copy)
    {
        var card = GtkUi.Box(Orientation.Vertical, 6);
        card.AddCssClass("card");
        card.WidthRequest = 200;
        GtkUi.AddInlineCss(card, "box { padding: 16px; }");
        if (!string.IsNullOrEmpty(copy.Badge))
        {
            var badge = GtkUi.Text(copy.Badge, "accent");
            GtkUi.AddInlineCss(badge, $"label {{ color: {Theme.Accent}; font-weight: 700; }}");
            card.Append(badge);
        }
        card.Append(GtkUi.Text(copy.Title, "title-3"));
        if (!string.IsNullOrEmpty(copy.Tagline)) card.Append(GtkUi.Text(copy.Tagline, "muted"));
        // The unit follows the price after one space: "$4.99" with "/ month" gives "$4.99 /
        // month". An empty unit shows the price alone.
        card.Append(GtkUi.Text(string.IsNullOrEmpty(copy.PriceUnit) ? copy.Price : $"{copy.Price} {copy.PriceUnit}", "title-2"));
        foreach (var bullet in copy.Bullets)
        {
            var line = GtkUi.Text($"• {bullet}");
            line.Halign = Align.Start;
            line.Xalign = 0;
            card.Append(line);
        }
        // The closure captures this card's copy, so the event carries the slot whose button was
        // tapped.
        var cta = GtkUi.Accent(GtkUi.Cta(copy.Cta, "cta-loud", () => SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(copy))), Theme.Accent);
        // Expanding and aligning to the end pins the button to the card's bottom. Cards are
        // homogeneous, so the buttons line up across cards of different heights.
        cta.Vexpand = true;
        cta.Valign = Align.End;
        var spinner = Spinner.New();
        // Started once here. From then on only Visible changes in Sync.
        spinner.Start();
        card.Append(spinner);
        card.Append(cta);
        ctas.Add((copy.Slot, cta, spinner));
        return card;
    }

    /// <summary>
    /// While busy, no card takes a tap. The spinner shows only on the card whose slot equals
    /// busySlot, so a null busySlot shows none.
    /// </summary>
    private void Sync()
    {
        foreach (var (slot, cta, spinner) in ctas)
        {
            cta.Sensitive = !busy;
            spinner.Visible = busy && slot == busySlot;
        }
    }
}
