/*
 * Shows a centered vertical panel with an optional app icon, headline, wrapping body, and sign-in,
 * retry and quit buttons. Present sets the texts and button visibility from a HoldPresentation.
 * Callbacks are bound once, in the constructor. Sign-in is visible only when the presentation
 * offers it and a sign-in callback was supplied.
 */
using TalviDex;
using Gdk;
using Gtk;
using Stickily.Onboarding;

namespace Stickily.Gtk;

/// <summary>
/// Centered connection-hold content: copy, sign in, retry, quit. Re-presents its
/// copy from a <see cref="HoldPresentation"/> and only invokes the callbacks it was given.
/// </summary>
internal sealed class StickilyHoldPanel : Box
{
    private readonly Label _headline;
    private readonly Label _body;
    private readonly Button _signIn;
    private readonly Button _retry;
    private readonly Button _quit;
    /// <summary>
    /// Records whether onSignIn was given; Present combines it with the presentation, so a sign-in
    /// button with no handler is never shown.
    /// </summary>
    private readonly bool _signInAvailable;

    /// <summary>
    /// Retry and quit callbacks are required, and a null one throws ArgumentNullException; sign-in
    /// is optional.
    /// </summary>
    public StickilyHoldPanel(Action onRetry, Action onQuit, Action? onSignIn)
        : base(GtkUi.NoArgs)
    {
        ArgumentNullException.ThrowIfNull(onRetry);
        ArgumentNullException.ThrowIfNull(onQuit);
        _signInAvailable = onSignIn != null;

        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Hexpand = true;
        Vexpand = true;
        Halign = Align.Center;
        Valign = Align.Center;
        SetMarginTop(32);
        SetMarginBottom(32);
        SetMarginStart(32);
        SetMarginEnd(32);

        // The icon is added only when LoadAppIcon returns a Texture; otherwise the panel starts
        // with the headline.
        if (StickilyUi.LoadAppIcon() is Texture icon)
        {
            var image = Image.NewFromPaintable(icon);
            image.SetPixelSize(64);
            image.Halign = Align.Center;
            Append(image);
        }

        _headline = Label.New("Checking your account…");
        _headline.AddCssClass("h1");
        _headline.Halign = Align.Center;
        Append(_headline);

        _body = Label.New("One moment.");
        _body.AddCssClass("muted");
        _body.Halign = Align.Center;
        _body.Wrap = true;
        _body.Justify = Justification.Center;
        _body.SetMaxWidthChars(48);
        Append(_body);

        _signIn = Button.NewWithLabel("Sign in");
        _signIn.AddCssClass("cta-loud");
        _signIn.Halign = Align.Center;
        _signIn.MarginTop = 8;
        if (onSignIn != null)
        {
            _signIn.OnClicked += (_, _) => onSignIn();
        }

        // Appended even without a handler; its visibility is left to Present.
        Append(_signIn);

        _retry = Button.NewWithLabel("Try again");
        _retry.AddCssClass("cta-default");
        _retry.Halign = Align.Center;
        _retry.OnClicked += (_, _) => onRetry();
        Append(_retry);

        _quit = Button.NewWithLabel("Quit");
        _quit.AddCssClass("link-row");
        _quit.Halign = Align.Center;
        _quit.OnClicked += (_, _) => onQuit();
        Append(_quit);

        // Conservative first presentation until the flow reports the outcome.
        Present(HoldPresentation.For(false, false, _signInAvailable));
    }

    /// <summary>
    /// Safe to call repeatedly: it changes only texts and visibility, never the bound callbacks.
    /// </summary>
    public void Present(HoldPresentation presentation)
    {
        _headline.SetText(presentation.Headline);
        _body.SetText(presentation.Body);
        _signIn.Visible = presentation.OffersSignIn && _signInAvailable;
        _retry.Visible = presentation.OffersRetry;
        _quit.Visible = presentation.OffersQuit;
    }
}
