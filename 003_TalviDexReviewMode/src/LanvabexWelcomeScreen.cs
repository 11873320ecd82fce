using System;
using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>
/// The first screen of the onboarding: app mark, "Welcome to …", the app's promise, Get started
/// on the app's accent, and the legal line.
/// </summary>
public sealed class LanvabexWelcomeScreen : Box
{
    private readonly Image icon = Image.New();
    private readonly Label title = GtkUi.Text("", "title-1");
    private readonly Label promise = GtkUi.Text("", "muted");
    private readonly Label legal = GtkUi.Text("", "muted");
    /// <summary>
    /// Kept apart from the title text because the title reads "Welcome to …" while AppName returns
    /// the bare name.
    /// </summary>
    private string appName = "";
    private string? termsUri, privacyUri;

    public event EventHandler? GetStartedRequested;

    public LanvabexWelcomeScreen(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 14);
        Valign = Align.Center;
        Halign = Align.Center;
        WidthRequest = 340;
        var start = GtkUi.Accent(GtkUi.Cta("Get started", "cta-loud", () => GetStartedRequested?.Invoke(this, EventArgs.Empty)), theme.Accent);
        foreach (var child in new Widget[] { icon, title, promise, start, legal })
            Append(child);
        GtkUi.SetAppMark(icon, null);
        GtkUi.SetLegal(legal, null, null);
        // Promise is read at first map, so a promise set after construction but before showing is
        // the one recorded.
        GtkUi.OnFirstMap(this, () => Journey?.Emit("welcome_shown", ("promise", Promise)));
    }

    public LanvabexJourney? Journey { get; set; }

    public string AppName { get => appName; set { appName = value; title.SetText($"Welcome to {value}"); } }

    public string Promise { get => promise.GetText(); set => promise.SetText(value); }

    public Gdk.Texture? AppIcon { set => GtkUi.SetAppMark(icon, value); }

    /// <summary>
    /// Setting either URI rebuilds the legal line with both current values.
    /// </summary>
    public string? TermsUri { get => termsUri; set { termsUri = value; GtkUi.SetLegal(legal, termsUri, privacyUri); } }

    public string? PrivacyUri { get => privacyUri; set { privacyUri = value; GtkUi.SetLegal(legal, termsUri, privacyUri); } }
}
