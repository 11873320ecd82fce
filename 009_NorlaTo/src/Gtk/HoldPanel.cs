using TalviDex;
using Gtk;
using NorlaTo.Onboarding;
namespace NorlaTo.Gtk;

/// <summary>
/// The window's body while the stored session is being restored or cannot be read.
/// Shows a small, static message until the gate resolves. The wording comes from
/// <see cref="HoldPresentation"/>; Quit is a demoted link.
/// </summary>
internal sealed class HoldPanel
{
    private readonly Label _headline;
    private readonly Label _body;
    private readonly Spinner _spinner;
    private readonly Button _signIn;
    /// <summary>
    /// This is fixed at construction and passed to HoldPresentation on every Present, so sign-in
    /// can only be offered when a handler exists.
    /// </summary>
    private readonly bool _signInAvailable;

    public HoldPanel(Action onRetry, Action onQuit, Action? onSignIn)
    {
        ArgumentNullException.ThrowIfNull(onRetry);
        ArgumentNullException.ThrowIfNull(onQuit);
        // onSignIn is optional. Without it the button is still built but never wired, and Present
        // keeps it hidden only if the view says so.
        _signInAvailable = onSignIn is not null;

        var root = GtkUi.Box(Orientation.Vertical, 16);
        root.Halign = Align.Center;
        root.Valign = Align.Center;
        root.Hexpand = true;
        root.Vexpand = true;

        _headline = new Label();
        _headline.AddCssClass("h1");
        root.Append(_headline);

        _spinner = new Spinner { WidthRequest = 32, HeightRequest = 32 };
        root.Append(_spinner);

        _body = new Label
        {
            Wrap = true,
            MaxWidthChars = 48,
            Justify = Justification.Center,
        };
        _body.AddCssClass("muted");
        root.Append(_body);

        _signIn = Button.NewWithLabel("Sign in");
        _signIn.AddCssClass("cta-loud");
        _signIn.Halign = Align.Center;
        if (onSignIn is not null)
            _signIn.OnClicked += (_, _) => onSignIn();
        root.Append(_signIn);

        var retry = Button.NewWithLabel("Try again");
        retry.AddCssClass("cta-default");
        retry.Halign = Align.Center;
        retry.OnClicked += (_, _) => onRetry();
        root.Append(retry);

        // Demoted link - quitting is rarely the answer that fixes this box.
        var quit = Button.NewWithLabel("Quit");
        quit.AddCssClass("link");
        quit.Halign = Align.Center;
        quit.OnClicked += (_, _) => onQuit();
        root.Append(quit);

        Root = root;
        // The first render uses the readable-storage case, so the panel never appears blank before
        // the first Present call.
        Present(false);
    }

    public Box Root { get; }

    /// Re-render the copy/button combo for the current failure kind.
    public void Present(bool sessionStorageUnreadable)
    {
        // All wording and visibility come from HoldPresentation. This method only applies the
        // view, so it can be called repeatedly.
        var view = HoldPresentation.For(sessionStorageUnreadable, _signInAvailable);
        _headline.SetText(view.Headline);
        _body.SetText(view.Body);
        _spinner.SetVisible(view.ShowsSpinner);
        // The spinner is stopped when hidden, not just made invisible.
        if (view.ShowsSpinner) _spinner.Start(); else _spinner.Stop();
        _signIn.SetVisible(view.OffersSignIn);
    }
}
