using System.ComponentModel;
using TalviDex;
using Diskaroo.ViewModels;
using Gdk;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>
/// Diskaroo's gift pane: the app icon, a title, a body, and "Claim access" as the sole
/// call-to-action.
///
/// • When the signed-in e-mail is known it is shown next to the account links.
/// • "Use a different account" is always available so a wrong account can be corrected.
/// • "Sync purchases" restores earlier purchases.
/// • "Terms", "Privacy" and "Quit" links sit underneath.
/// </summary>
internal sealed class DiskarooGiftView : Box
{
    /// Size of the app icon above the headline.
    private const int IconPixelSize = 48;

    private readonly GiftViewModel _vm;
    private readonly Button _claim;
    private readonly Label _errorLabel;
    private readonly Label _signedInLabel;
    private readonly Button _useDifferentAccount;
    private readonly Button _syncPurchases;

    public DiskarooGiftView(GiftViewModel vm)
        : base(GtkUi.NoArgs)
    {
        // The outer box is centred and expands, so the fixed-width column floats in the middle of
        // the window.
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var column = GtkUi.Box(Orientation.Vertical, 14);
        column.WidthRequest = 420;
        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 20;
        column.MarginBottom = 20;

        // App icon above the headline (nil-tolerant: without a texture the image is simply left out).
        var iconTexture = DiskarooUi.LoadAppIcon();
        if (iconTexture is not null)
        {
            var appIconImage = new Image { Halign = Align.Center };
            appIconImage.SetPixelSize(IconPixelSize);
            appIconImage.SetFromPaintable(iconTexture);
            column.Append(appIconImage);
        }

        var headline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        headline.AddCssClass("h2");
        headline.SetText(vm.Title);
        column.Append(headline);

        var body = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
            MaxWidthChars = 46
        };
        body.AddCssClass("muted");
        body.SetText(vm.Body);
        column.Append(body);

        var actions = GtkUi.Box(Orientation.Vertical, 10);
        actions.MarginTop = 6;

        _claim = Button.NewWithLabel(vm.ClaimLabel);
        _claim.AddCssClass("cta-loud");
        _claim.Hexpand = true;
        // The label is reset from ClaimLabel in RefreshState, so the view model can change it
        // while the view is showing.
        _claim.OnClicked += (_, _) => vm.ClaimCommand.Execute(null);
        actions.Append(_claim);

        column.Append(actions);

        _errorLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 46 };
        _errorLabel.AddCssClass("error-text");
        _errorLabel.Visible = false;
        column.Append(_errorLabel);

        // Always reachable, not gated on a signed-in state: letting the user recover from a
        // mis-detected account matters more than a one-click affordance.
        var links = GtkUi.Box(Orientation.Horizontal, 8);
        links.Halign = Align.Center;
        links.MarginTop = 10;

        _signedInLabel = new Label { Valign = Align.Center };
        _signedInLabel.AddCssClass("muted");
        _signedInLabel.AddCssClass("status");
        _signedInLabel.Visible = false;  // only shown once SignedInEmail is known

        _useDifferentAccount = LinkButton("Use a different account");
        _useDifferentAccount.OnClicked += (_, _) => vm.UseDifferentAccountCommand.Execute(null);

        _syncPurchases = LinkButton("Sync purchases");
        _syncPurchases.OnClicked += (_, _) => vm.SyncPurchasesCommand.Execute(null);

        links.Append(_signedInLabel);
        links.Append(_useDifferentAccount);
        links.Append(_syncPurchases);

        column.Append(links);

        var legal = GtkUi.Box(Orientation.Horizontal, 8);
        legal.Halign = Align.Center;

        var terms = LinkButton("Terms");
        terms.OnClicked += (_, _) => vm.OpenTermsCommand.Execute(null);

        var privacy = LinkButton("Privacy");
        privacy.OnClicked += (_, _) => vm.OpenPrivacyCommand.Execute(null);

        var quit = LinkButton("Quit");
        quit.OnClicked += (_, _) => vm.QuitCommand.Execute(null);

        legal.Append(terms);
        legal.Append(privacy);
        legal.Append(quit);

        column.Append(legal);

        Append(column);

        // Claim is the lone CTA and keeps the theme's accent as a per-widget fill override.
        GtkUi.AddInlineCss(
            _claim,
            $"* {{ background-image:none; background-color:{vm.Theme.Accent}; color:#0B0716; }}");

        vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();

        // OnShown fires each time the view is mapped, not just once at construction.
        OnMap += (_, _) => vm.OnShown();
    }

    private static Button LinkButton(string label)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("muted");
        return button;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The VM may raise off the UI thread — marshal before touching GTK.
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        _claim.SetLabel(_vm.ClaimLabel);
        // While the view model is busy, every action that can start account work is disabled.
        // Terms, Privacy and Quit stay usable.
        _claim.Sensitive = !_vm.IsBusy;
        _useDifferentAccount.Sensitive = !_vm.IsBusy;
        _syncPurchases.Sensitive = !_vm.IsBusy;

        _errorLabel.SetText(_vm.ErrorMessage ?? string.Empty);
        // A whitespace-only error hides the label entirely rather than showing a blank line.
        _errorLabel.Visible = !string.IsNullOrWhiteSpace(_vm.ErrorMessage);

        var email = _vm.SignedInEmail;
        _signedInLabel.SetText(string.IsNullOrWhiteSpace(email) ? string.Empty : $"Signed in as {email}");
        // Text and visibility are both driven by the same e-mail check, so a blank e-mail never
        // shows as "Signed in as ".
        _signedInLabel.Visible = !string.IsNullOrWhiteSpace(email);
    }
}
