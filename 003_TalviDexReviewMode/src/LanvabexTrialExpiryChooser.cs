using System;
using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace TalviDex;

/// <summary>
/// The trial is over: the resolved expiry headline and doors — See offers, and Extend my trial
/// while an extension is still available — with an error line and Quit.
/// </summary>
public sealed class LanvabexTrialExpiryChooser : Box
{
    private readonly Label appTitle = GtkUi.Text("", "title-1");
    private readonly Label headline = GtkUi.Text("", "title-2");
    private readonly Label body = GtkUi.Text("", "muted");
    private readonly Button seeOffers, extend, quit;
    private readonly Spinner spinner = Spinner.New();
    private readonly Label error = GtkUi.Text("", "error");
    private ResolvedOfferScreens? screens;
    private string? errorMessage;
    /// <summary>
    /// Defaults to false, so Extend my trial stays hidden until a host says an extension is
    /// available.
    /// </summary>
    private bool busy, extensionAvailable;

    public event EventHandler? SeeOffersRequested;
    public event EventHandler? ExtendRequested;
    public event EventHandler? QuitRequested;

    public LanvabexTrialExpiryChooser(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Valign = Align.Center;
        Halign = Align.Center;
        WidthRequest = 360;
        seeOffers = GtkUi.Accent(GtkUi.Cta("See offers", "cta-loud", () => Choose("see_offers", SeeOffersRequested)), theme.Accent);
        extend = GtkUi.Cta("Extend my trial", "cta-ghost", () => Choose("extend", ExtendRequested));
        quit = GtkUi.Cta("Quit", "flat", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        spinner.Start();
        foreach (var child in new Widget[] { appTitle, headline, body, seeOffers, extend, spinner, error, quit })
            Append(child);
        // Stays hidden until a host sets ShowQuit.
        quit.Visible = false;
        Sync();
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => appTitle.GetText(); set => appTitle.SetText(value); }

    public bool ShowQuit { get => quit.Visible; set => quit.Visible = value; }

    public ResolvedOfferScreens? Screens { get => screens; set { screens = value; Sync(); } }

    public bool IsBusy { get => busy; set { busy = value; Sync(); } }

    public bool ExtensionAvailable { get => extensionAvailable; set { extensionAvailable = value; Sync(); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Sync(); } }

    private void Choose(string choice, EventHandler? handler)
    {
        // Logged under its own event name, apart from the post-sign-in chooser's choices.
        Journey?.Emit("trial_expiry_choice", ("choice", choice));
        handler?.Invoke(this, EventArgs.Empty);
    }

    private void Sync()
    {
        var expiry = screens?.Expiry;
        // Unlike the post-sign-in chooser, the headline always shows, with a fixed fallback when
        // no screens are resolved.
        headline.SetText(expiry?.Headline ?? "Your trial has ended");
        body.SetText(expiry?.Body ?? "");
        body.Visible = !string.IsNullOrEmpty(expiry?.Body);
        // See offers is always visible here. The screens only relabel it.
        if (expiry?.Doors.FirstOrDefault(d => d.Kind == DoorKind.SeeOffers) is { } offersDoor) seeOffers.SetLabel(offersDoor.Label);
        var extendDoor = expiry?.Doors.FirstOrDefault(d => d.Kind == DoorKind.Extend);
        if (extendDoor is not null) extend.SetLabel(extendDoor.Label);
        // Extend needs an available extension and, once screens are resolved, an Extend door among
        // them.
        extend.Visible = extensionAvailable && (expiry is null || extendDoor is not null);
        // Busy disables both doors. Quit stays usable.
        seeOffers.Sensitive = extend.Sensitive = !busy;
        spinner.Visible = busy;
        error.SetText(errorMessage ?? "");
        error.Visible = !string.IsNullOrEmpty(errorMessage);
    }
}
