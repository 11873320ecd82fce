/*
 * Builds a tabbed settings screen whose controls read from and write to a SettingsViewModel, then
 * keeps them in step with it. The constructor builds every tab once, storing in fields the widgets
 * it will need later, and then subscribes to the view model's PropertyChanged and request events.
 * Each handler defers its work through UiDispatcher.Post. The general property handler reruns
 * RefreshVmState, which resets label text and button visibility and then rebuilds the account hub
 * from scratch. Toggle rows and the error-report note add their own subscriptions for single
 * properties, and every toggle row shares the _suppress flag so that switch updates made by code
 * are not written back to the view model.
 */
using System;
using GWidget = Gtk.Widget;
using System.Collections.Generic;
using TalviDex;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Gdk;
using Gtk;
using Markdly.Gtk;
using Markdly.ViewModels;
using Markdly.Services;
using Markdly.Utilities;
using GObject;

// Settings screen with General, Editor, Themes, Snippets, Account and About tabs.
// The Account tab also shows the cross-app portfolio: a Pro card and a grid of
// every app in the family with per-app ownership marks.
namespace Markdly.Views;

/// <summary>
/// A vertical Box holding a header row, a Notebook of tabs and a status footer. Every setting value
/// is read from and written to the view model, and the only state kept here is widget references
/// and the _suppress flag.
/// </summary>
public sealed class SettingsView : Box
{
    /// (Slug, display name) for every app in the portfolio.
    private static readonly (string Slug, string Name)[] Portfolio =
    {
        ("scry", "Scry"), ("norlato", "NorlaTo"),
        ("asapdf", "ASAPDF"), ("diskaroo", "Diskaroo"), ("markdly", "Markdly"),
        ("terminaltags", "Terminal Tags"), ("stickily", "Stickily"),
        ("saycopypaste", "SayCopyPaste"), ("todoingly", "Todoingly"),
    };

    /// <summary>
    /// Every row's getter and setter closes over this view model, so a click writes straight into
    /// it.
    /// </summary>
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Called each time a dialog needs a parent, not once at construction. A null result makes
    /// ConfirmAndResetAsync return without prompting.
    /// </summary>
    private readonly Func<Window?> _windowAccessor;
    /// <summary>
    /// These are assigned before the tabs are built because BuildAccountTab appends the first two
    /// and the footer appends the third. RefreshVmState rewrites all three texts.
    /// </summary>
    private readonly Label _accountLabel, _proStatusLabel, _statusLabel;
    /// <summary>
    /// These stay null until BuildAccountTab runs, and RefreshVmState checks each for null before
    /// setting its visibility.
    /// </summary>
    private Button? _manageSubscriptionButton, _signOutButton, _buyButton;
    /// <summary>
    /// Holds the account deep-link buttons. Its visibility is reset from IsSignedIn on every
    /// refresh.
    /// </summary>
    private GWidget? _accountManagementSection;

    // Diagnostic-report affordance: Button toggles with VM.DiagnosticButtonVisible,
    // signed-out hint mirrors VM.DiagnosticSignedOutHintVisible.
    private Button? _sendDiagnosticButton;
    private Label? _diagnosticSignedOutHint;

    // Cross-app messaging surfaces.
    private GWidget? _crossAppCard;
    /// <summary>
    /// This headline sits inside _crossAppCard. RebuildAccountHub rewrites it with the count of
    /// other owned portfolio apps.
    /// </summary>
    private Label? _crossAppHeadline;
    /// <summary>
    /// The card starts hidden and is shown only while signed in with this app purchased.
    /// </summary>
    private GWidget? _portfolioCard;
    /// <summary>
    /// These are sub-lines of the portfolio card: the signed-in email and the count of other owned
    /// apps. Each is hidden when it has nothing to show.
    /// </summary>
    private Label? _portfolioSignedInAs, _portfolioOtherApps;
    /// <summary>
    /// The hub section is visible only while signed in. The rows box under it is emptied and
    /// refilled with one row per Portfolio entry on each rebuild.
    /// </summary>
    private GWidget? _hubSection;
    private Box? _hubRowsBox;
    /// <summary>
    /// The upsell card is shown when signed in and purchased but lacking the entitlement that
    /// covers every app.
    /// </summary>
    private GWidget? _hubUpsellCard;
    /// <summary>
    /// This flag is raised only while a ToggleRow pushes a view-model value into its switch. The
    /// switch's OnStateSet handler sees it and skips the setter, so the value is not echoed back.
    /// All toggle rows share it, and it is set and cleared around one synchronous SetActive call.
    /// </summary>
    private bool _suppress;

    /// <summary>
    /// The order of steps matters. The three status labels must exist before the tabs are built.
    /// The event subscriptions and the final RefreshVmState come last, so every field the refresh
    /// touches is already assigned.
    /// </summary>
    public SettingsView(SettingsViewModel vm, Func<Window?> windowAccessor) : base(TalviDex.GtkUi.NoArgs)
    {
        TalviDex.GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _windowAccessor = windowAccessor;
        Hexpand = true;
        Vexpand = true;

        var header = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        header.MarginStart = 12; header.MarginEnd = 12; header.MarginTop = 8; header.MarginBottom = 8;
        // The back-arrow button runs BackCommand. Leaving the screen is up to the view model.
        var doneBtn = Button.NewFromIconName("go-previous-symbolic");
        doneBtn.TooltipText = "Done";
        doneBtn.AddCssClass("flat");
        doneBtn.OnClicked += (_, _) => _vm.BackCommand.Execute(null);
        var title = new Label { };
        title.AddCssClass("h2");
        title.SetText("Settings");
        header.Append(doneBtn);
        header.Append(title);
        Append(header);

        _accountLabel = new Label {Halign = Align.Start, Xalign = 0};
        _accountLabel.SetName("markdly.account-email");
        _proStatusLabel = new Label {Halign = Align.Start, Xalign = 0};
        _proStatusLabel.AddCssClass("accent");
        _statusLabel = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center
        };
        _statusLabel.AddCssClass("accent");

        // Each tab body gets its own scroller through WrapTab, so a long tab scrolls while the
        // header and footer stay fixed.
        var tabs = new Notebook {Hexpand = true, Vexpand = true};
        tabs.AppendPage(WrapTab(BuildGeneralTab()), Label.New("General"));
        tabs.AppendPage(WrapTab(BuildEditorTab()), Label.New("Editor"));
        tabs.AppendPage(WrapTab(BuildThemesTab()), Label.New("Themes"));
        tabs.AppendPage(WrapTab(BuildSnippetsTab()), Label.New("Snippets"));
        tabs.AppendPage(WrapTab(BuildAccountTab()), Label.New("Account"));
        tabs.AppendPage(WrapTab(BuildAboutTab()), Label.New("About"));
        Append(tabs);

        // Accent-card styling: green background with light text.
        TalviDex.GtkUi.AddInlineCss(this,
            ".md-accent-card { background: #268559; border-radius: 8px; } " +
            ".md-accent-card label { color: #FAFAFA; } " +
            ".md-accent-card label.md-accent-sub { color: rgba(255,255,255,0.85); } " +
            ".md-accent-card button { color: #FAFAFA; }");

        // Status footer shared by every tab.
        var statusFooter = TalviDex.GtkUi.Box(Orientation.Horizontal, 0);
        statusFooter.Halign = Align.Center;
        statusFooter.MarginStart = 16; statusFooter.MarginEnd = 16;
        statusFooter.MarginTop = 4; statusFooter.MarginBottom = 10;
        statusFooter.Append(_statusLabel);
        Append(statusFooter);

        // Every property change, whatever its name, triggers a full RefreshVmState.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.DiagnosticResultReady += outcome => UiDispatcher.Post(() => ShowDiagnosticResult(outcome));
        // The discard starts the confirm-and-reset task on the dispatcher without awaiting it.
        _vm.ResetLocalDataRequested += () => UiDispatcher.Post(() => _ = ConfirmAndResetAsync());
        _vm.AccountHubRefreshRequested += () => UiDispatcher.Post(RebuildAccountHub);
        // Entitlements are requested before the first refresh. The hub is drawn at once from
        // whatever AccountEntitlements holds now, and it is redrawn when
        // AccountHubRefreshRequested fires or any property changes.
        _vm.RefreshAccountEntitlements();
        RefreshVmState();
    }

    /// <summary>
    /// Adds padding on all sides through an inner vertical Box and puts it in a ScrolledWindow that
    /// expands both ways.
    /// </summary>
    private static GWidget WrapTab(GWidget content)
    {
        var scroller = new ScrolledWindow {Hexpand = true, Vexpand = true};
        var inner = TalviDex.GtkUi.Box(Orientation.Vertical, 12);
        inner.MarginStart = 18; inner.MarginEnd = 18; inner.MarginTop = 16; inner.MarginBottom = 16;
        inner.Append(content);
        scroller.SetChild(inner);
        return scroller;
    }

    private GWidget BuildGeneralTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("Documents"));
        // Options follow the order in ViewModeNames.Order. Each one pairs a display label with the
        // raw mode string that is stored in DefaultViewMode.
        column.Append(SegmentedRow("Default view",
            ViewModeNames.Order.Select(mode => (ViewModeNames.Label(mode), mode)).ToArray(),
            getter: () => _vm.DefaultViewMode,
            setter: v => _vm.DefaultViewMode = v));
        column.Append(Muted(
            "Every view edits: Visual shows the formatted document, Markdown the source, and Split both side by side."));
        column.Append(BuildNewDocumentPlacementRow());
        column.Append(Muted("Used when you open a document while another is already open."));

        column.Append(SectionTitle("Startup"));
        // The vmPropertyName string must match the view model's property name exactly, because
        // ToggleRow compares it with PropertyChangedEventArgs.PropertyName. A mismatch leaves the
        // switch deaf to changes made elsewhere.
        column.Append(ToggleRow("Reopen previous documents on launch",
            "Reopen the document you had open the next time you launch Markdly.",
            vmPropertyName: "RestoreSession",
            getter: () => _vm.RestoreSession,
            setter: v => _vm.RestoreSession = v));

        column.Append(SectionTitle("Privacy"));
        column.Append(ToggleRow("Share usage analytics", _vm.TelemetryDescription,
            vmPropertyName: "TelemetryEnabled",
            getter: () => _vm.TelemetryEnabled,
            setter: v => _vm.TelemetryEnabled = v));
        column.Append(LinkButton("Privacy Policy", () => _vm.OpenPrivacyCommand.Execute(null)));

        column.Append(SectionTitle("Early access"));
        column.Append(ToggleRow(_vm.BetaUpdatesLabel, _vm.BetaUpdatesDescription,
            vmPropertyName: "BetaUpdatesEnabled",
            getter: () => _vm.BetaUpdatesEnabled,
            setter: v => _vm.BetaUpdatesEnabled = v));
        column.Append(ActionRow("Software updates", "Check now for the latest Markdly release.",
            "Check for Updates", () => _vm.CheckForUpdatesCommand.Execute(null)));
        // Reuses the shared Review Mode section, restyled to match this screen.
        column.Append(ReviewModeSection());
        return column;
    }

    /// Shared Review Mode section. Skins the toolkit's rows into Markdly's
    /// settings styling: CAPITALIZED muted section label, dim-label → muted
    /// row hints.
    internal static Box ReviewModeSection()
    {
        var section = TalviDex.ReviewMode.ReviewModeGtk.CreateSettingsSection();
        // The toolkit section is expected to begin with a header Label. If its first child is some
        // other widget, the header keeps the toolkit's styling.
        if (section.GetFirstChild() is Label header)
        {
            header.RemoveCssClass("heading");
            header.AddCssClass("section-title");
            header.MarginTop = 6;
            // The header is upper-cased with the invariant culture, the same way SectionTitle
            // builds every other heading.
            header.SetText("Review Mode".ToUpperInvariant());
        }
        // The hint is restyled only when the last child is a Label that still carries dim-label.
        // Otherwise it is left untouched.
        if (section.GetLastChild() is Label hint && hint.HasCssClass("dim-label"))
        {
            hint.RemoveCssClass("dim-label");
            hint.AddCssClass("muted");
        }
        return section;
    }

    private GWidget BuildNewDocumentPlacementRow()
    {
        var row = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        var label = TalviDex.GtkUi.LeadLabel("Open new documents in", wrap: true);
        label.Wrap = true;
        label.Xalign = 0f;
        label.Valign = Align.Center;
        row.Append(label);

        // Builds the titles in the order of NewDocumentPlacements.All and records the index of the
        // current placement. If none matches, the dropdown shows index 0, and the view model is
        // not changed until the user picks.
        var choices = NewDocumentPlacements.All;
        var items = new string[choices.Count];
        uint initial = 0;
        for (var i = 0; i < choices.Count; i++)
        {
            items[i] = NewDocumentPlacements.Title(choices[i]);
            if (choices[i] == _vm.NewDocumentPlacement) initial = (uint)i;
        }
        var dropdown = DropDown.NewFromStrings(items);
        dropdown.SetSelected(initial);
        dropdown.Valign = Align.Center;
        dropdown.TooltipText = "Open new documents in";
        AccessibleName.Set(dropdown, "Open new documents in");
        // The handler reacts only to the "selected" notification. GetSelected returns a uint, and
        // the no-selection value casts to -1, so the range check discards it along with any index
        // past the list.
        dropdown.OnNotify += (_, a) =>
        {
            if (a.Pspec.GetName() != "selected") return;
            var i = (int)dropdown.GetSelected();
            if (i >= 0 && i < choices.Count) _vm.NewDocumentPlacement = choices[i];
        };
        row.Append(dropdown);
        return row;
    }

    private GWidget BuildEditorTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("Font"));
        // StepperRow clamps the value to min and max. The description repeats the 11–24 bounds as
        // plain text, so the text must change whenever those arguments do.
        column.Append(StepperRow("Editor font size",
            "Adjust the size of the editor text (11–24).",
            getter: () => _vm.EditorFontSize,
            setter: v => _vm.EditorFontSize = v,
            min: 11, max: 24));
        column.Append(SectionTitle("Editing"));
        column.Append(ToggleRow(_vm.SyntaxHighlightLabel, _vm.SyntaxHighlightDescription,
            vmPropertyName: "SyntaxHighlightEnabled",
            getter: () => _vm.SyntaxHighlightEnabled,
            setter: v => _vm.SyntaxHighlightEnabled = v));
        column.Append(ToggleRow(_vm.ScrollSyncLabel, _vm.ScrollSyncDescription,
            vmPropertyName: "ScrollSync",
            getter: () => _vm.ScrollSync,
            setter: v => _vm.ScrollSync = v));
        column.Append(SectionTitle("Vim mode"));
        column.Append(ToggleRow(_vm.VimModeLabel, _vm.VimModeDescription,
            vmPropertyName: "VimModeEnabled",
            getter: () => _vm.VimModeEnabled,
            setter: v => _vm.VimModeEnabled = v));
        return column;
    }

    private GWidget BuildThemesTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("Document theme"));
        column.Append(Muted(
            "Choose a built-in look for Visual (Serif, Mono, or Minimal). Your own CSS goes on top when you export, print or copy formatted text."));
        // The theme editor gets its own view model, built over the settings view model's Theme and
        // Analytics objects.
        column.Append(new ThemeEditorView(new ThemeEditorViewModel(_vm.Theme, _vm.Analytics)));
        return column;
    }

    private GWidget BuildSnippetsTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("Snippets"));
        column.Append(Muted(
            "Type a trigger, press Tab to expand it into a reusable block of text. Placeholders: {{date}}, {{time}}, {{datetime}}, and {{cursor}} (where the caret lands)."));
        // Snippet edits stay in snippetsVm until Save is pressed. Only then does snippetsVm.Save
        // run and the footer show a confirmation.
        var snippetsVm = new SnippetsEditorViewModel(_vm.Snippets, _vm.Analytics);
        column.Append(new SnippetsEditorView(snippetsVm));
        var save = Button.NewWithLabel("Save snippets");
        save.AddCssClass("suggested-action");
        save.Halign = Align.End;
        save.OnClicked += (_, _) =>
        {
            snippetsVm.Save();
            // The text goes straight to the footer label. The next RefreshVmState overwrites it
            // with StatusMessage and hides the label if that is empty.
            _statusLabel.SetText("Snippets saved.");
            _statusLabel.Visible = true;
        };
        column.Append(save);
        return column;
    }

    private GWidget BuildAccountTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("Account"));
        column.Append(BuildCrossAppCard());
        column.Append(BuildPortfolioCard());
        column.Append(_proStatusLabel);
        column.Append(_accountLabel);

        // The initial visibility comes from IsPurchased, the same rule RefreshVmState applies
        // later.
        _buyButton = Button.NewWithLabel("Unlock Markdly — $19.99");
        _buyButton.AddCssClass("suggested-action");
        _buyButton.OnClicked += (_, _) => _vm.BuyCommand.Execute(null);
        _buyButton.Visible = !_vm.IsPurchased;
        column.Append(_buyButton);

        // The initial visibility follows IsPurchased, but each RefreshVmState, including the one
        // at the end of the constructor, sets it from IsSignedIn.
        _manageSubscriptionButton = Button.NewWithLabel("Manage purchase & receipt");
        _manageSubscriptionButton.OnClicked += (_, _) => _vm.ManageSubscriptionCommand.Execute(null);
        _manageSubscriptionButton.Visible = _vm.IsPurchased;
        column.Append(_manageSubscriptionButton);

        // Sync has no field, so it stays visible in every account state.
        var sync = Button.NewWithLabel("Sync purchases");
        sync.OnClicked += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        column.Append(sync);

        _signOutButton = Button.NewWithLabel("Sign out");
        _signOutButton.AddCssClass("destructive-action");
        _signOutButton.OnClicked += (_, _) => _vm.SignOutCommand.Execute(null);
        column.Append(_signOutButton);

        // Deep-link buttons to hosted account-management pages (only meaningful
        // while signed in).
        var manageSection = Box.New(Orientation.Vertical, 6);
        manageSection.Append(SectionTitle("Manage your account"));
        manageSection.Append(LinkButton("Manage devices", () => _vm.OpenAccountPageCommand.Execute(null)));
        manageSection.Append(LinkButton("Export my data", () => _vm.OpenAccountPageCommand.Execute(null)));
        manageSection.Append(LinkButton("Delete account", () => _vm.OpenDeleteAccountCommand.Execute(null)));
        // The section is built visible or hidden from the current sign-in state, and
        // RefreshVmState keeps updating it.
        manageSection.Visible = _vm.IsSignedIn;
        _accountManagementSection = manageSection;
        column.Append(manageSection);

        // The hub starts hidden and empty, and only RebuildAccountHub fills it.
        column.Append(BuildLanvabexAppsHub());

        column.Append(SectionTitle("What's included"));
        // One bullet row is added per WhatsIncluded entry. The list is read once at build time and
        // is not refreshed.
        foreach (var bullet in _vm.WhatsIncluded)
            column.Append(BulletRow(bullet));

        column.Append(SectionTitle("Advanced"));
        column.Append(Muted(_vm.ResetLocalDataDescription));
        var resetBtn = Button.NewWithLabel(_vm.ResetLocalDataLabel);
        resetBtn.AddCssClass("destructive-action");
        // The button only runs ResetLocalDataCommand. The confirmation dialog comes from
        // ConfirmAndResetAsync when the view model raises ResetLocalDataRequested, and
        // PerformResetAsync runs only after a Primary response.
        resetBtn.OnClicked += (_, _) => _vm.ResetLocalDataCommand.Execute(null);
        column.Append(resetBtn);
        return column;
    }

    /// <summary>
    /// The card starts hidden. RebuildAccountHub shows it when the user is signed in, has not
    /// bought this app and owns at least one other portfolio app.
    /// </summary>
    private GWidget BuildCrossAppCard()
    {
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("md-accent-card");
        card.Visible = false;
        var body = Box.New(Orientation.Vertical, 4);
        body.MarginStart = 16; body.MarginEnd = 16; body.MarginTop = 14; body.MarginBottom = 14;
        _crossAppHeadline = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        _crossAppHeadline.AddCssClass("value");
        body.Append(_crossAppHeadline);
        var pitch = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        pitch.AddCssClass("md-accent-sub");
        pitch.SetText("Markdly is a separate one-time purchase. $19.99, every platform, forever.");
        body.Append(pitch);
        card.Append(body);
        _crossAppCard = card;
        return card;
    }

    /// <summary>
    /// The card starts hidden and is shown only when signed in and purchased. Its email label takes
    /// the same widget name as _accountLabel.
    /// </summary>
    private GWidget BuildPortfolioCard()
    {
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("md-accent-card");
        card.Visible = false;
        var body = Box.New(Orientation.Vertical, 6);
        body.MarginStart = 16; body.MarginEnd = 16; body.MarginTop = 14; body.MarginBottom = 14;
        var brandRow = Box.New(Orientation.Horizontal, 8);
        var star = new Label { };
        star.SetText("✦");
        brandRow.Append(star);
        var brand = new Label { Halign = Align.Start };
        brand.AddCssClass("value");
        brand.SetText("Markdly Pro");
        brandRow.Append(brand);
        body.Append(brandRow);
        _portfolioSignedInAs = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        _portfolioSignedInAs.AddCssClass("md-accent-sub");
        _portfolioSignedInAs.SetName("markdly.account-email");
        _portfolioSignedInAs.Visible = false;
        body.Append(_portfolioSignedInAs);
        _portfolioOtherApps = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        _portfolioOtherApps.AddCssClass("md-accent-sub");
        _portfolioOtherApps.Visible = false;
        body.Append(_portfolioOtherApps);
        var managePg = Button.NewWithLabel("Manage account ↗");
        managePg.AddCssClass("flat");
        managePg.Halign = Align.Start;
        managePg.MarginTop = 4;
        managePg.OnClicked += (_, _) => _vm.OpenAccountPageCommand.Execute(null);
        body.Append(managePg);
        card.Append(body);
        _portfolioCard = card;
        return card;
    }

    /// <summary>
    /// The section and its upsell card start hidden. Rows are added only later, by
    /// RebuildAccountHub.
    /// </summary>
    private GWidget BuildLanvabexAppsHub()
    {
        var section = Box.New(Orientation.Vertical, 8);
        section.Visible = false;
        section.Append(SectionTitle("Your Larkspur apps"));
        _hubRowsBox = Box.New(Orientation.Vertical, 6);
        section.Append(_hubRowsBox);
        _hubUpsellCard = BuildHubUpsellCard();
        section.Append(_hubUpsellCard);
        _hubSection = section;
        return section;
    }

    private GWidget BuildHubUpsellCard()
    {
        var card = Box.New(Orientation.Vertical, 0);
        card.AddCssClass("card");
        card.Visible = false;
        var body = Box.New(Orientation.Vertical, 8);
        body.MarginStart = 14; body.MarginEnd = 14; body.MarginTop = 14; body.MarginBottom = 14;
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("value");
        title.SetText("Unlock everything");
        body.Append(title);
        var copy = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        copy.AddCssClass("muted");
        // The pitch text comes from a shared onboarding helper, given this app's name, with a
        // period appended.
        copy.SetText(TaldaTo.Onboarding.OnboardingCopy.AnnualPitch("Markdly") + ".");
        body.Append(copy);
        var buy = Button.NewWithLabel("Get Larkspur Premium Annual");
        buy.AddCssClass("cta-loud");
        buy.Halign = Align.Start;
        // This button runs the same BuyCommand as the main unlock button in the Account tab.
        buy.OnClicked += (_, _) => _vm.BuyCommand.Execute(null);
        body.Append(buy);
        card.Append(body);
        return card;
    }

    /// <summary>
    /// Picks one of three trailing widgets. The app's own row, when owned, gets a Manage button for
    /// the purchase. Other owned apps get an "active" label. Unowned apps get a button that opens a
    /// web page whose path is the slug. The check mark and name are styled as owned or muted to
    /// match.
    /// </summary>
    private GWidget BuildHubRow(string slug, string name, bool owned)
    {
        var row = Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("card");
        var inner = Box.New(Orientation.Horizontal, 12);
        inner.Hexpand = true;
        inner.MarginStart = 12; inner.MarginEnd = 12; inner.MarginTop = 9; inner.MarginBottom = 9;
        var check = new Label { };
        check.AddCssClass(owned ? "ok-text" : "muted");
        check.SetText(owned ? "✓" : "○");
        inner.Append(check);
        var nameLabel = new Label { Halign = Align.Start, Hexpand = true, Xalign = 0f };
        nameLabel.AddCssClass(owned ? "value" : "muted");
        nameLabel.SetText(name);
        inner.Append(nameLabel);
        if (slug == "markdly" && owned)
        {
            var manage = Button.NewWithLabel("Manage");
            manage.AddCssClass("flat");
            manage.AddCssClass("accent");
            manage.OnClicked += (_, _) => _vm.ManageSubscriptionCommand.Execute(null);
            inner.Append(manage);
        }
        else if (owned)
        {
            var active = new Label { };
            active.AddCssClass("ok-text");
            active.SetText("active");
            inner.Append(active);
        }
        else
        {
            var available = Button.NewWithLabel("available ↗");
            available.AddCssClass("flat");
            available.AddCssClass("muted");
            available.OnClicked += (_, _) => PlatformLauncher.OpenUrl("https://larkspur.example/" + slug);
            inner.Append(available);
        }
        row.Append(inner);
        return row;
    }

    /// Re-renders the hub + cross-app surfaces from the VM's signed-in/ownership
    /// state.
    private void RebuildAccountHub()
    {
        // Reads sign-in, purchase and entitlement state once at the start, so every widget below
        // is judged from the same snapshot.
        var signedIn = _vm.IsSignedIn;
        var purchased = _vm.IsPurchased;
        // A null entitlement list counts as empty. Ordinal comparison makes matching exact and
        // case-sensitive.
        var owned = new HashSet<string>(_vm.AccountEntitlements ?? Array.Empty<string>(), StringComparer.Ordinal);
        // This single entitlement marks every Portfolio app as owned, both in the count below and
        // in the hub rows.
        var hasPermanent = owned.Contains("lanvabex_premium");

        // Counts owned apps other than this one, skipping its own slug. With the all-apps
        // entitlement the count is 8, one per other Portfolio entry. With two "<slug>_pro" entries
        // for other apps it is 2.
        var otherLanvabexPro = 0;
        foreach (var app in Portfolio)
        {
            if (app.Slug == "markdly") continue;
            if (hasPermanent || owned.Contains(app.Slug + "_pro")) otherLanvabexPro++;
        }

        // A count of exactly 1 gets the singular sentence. Every other value, including 0, uses
        // the plural form with the number.
        _crossAppHeadline?.SetText(otherLanvabexPro == 1
            ? "You own 1 Larkspur Pro app on this account."
            : $"You own {otherLanvabexPro} Larkspur Pro apps on this account.");
        // Example: signed in, not purchased and owning two other apps gives a visible card reading
        // "You own 2 … apps". The same user after purchase sees the portfolio card instead.
        if (_crossAppCard is not null) _crossAppCard.Visible = signedIn && !purchased && otherLanvabexPro > 0;
        // "Signed in as …" line; hidden while signed out.
        if (_portfolioSignedInAs is not null)
        {
            var email = _vm.AccountEmail;
            // Whitespace-only or null email counts as absent. The line is then cleared and hidden,
            // which also covers the signed-out case.
            var showEmail = !string.IsNullOrWhiteSpace(email);
            _portfolioSignedInAs.SetText(showEmail ? "Signed in as " + email : string.Empty);
            _portfolioSignedInAs.Visible = showEmail;
        }
        _portfolioOtherApps?.SetText(otherLanvabexPro == 1
            ? "You also own 1 other Larkspur Pro app on this account."
            : $"You also own {otherLanvabexPro} other Larkspur Pro apps on this account.");
        // This line is visible only when the count is positive, so a purchaser with no other apps
        // sees just the brand row and the Manage account button.
        if (_portfolioOtherApps is not null) _portfolioOtherApps.Visible = otherLanvabexPro > 0;
        if (_portfolioCard is not null) _portfolioCard.Visible = signedIn && purchased;

        if (_hubSection is not null) _hubSection.Visible = signedIn;
        if (_hubRowsBox is not null)
        {
            while (_hubRowsBox.GetFirstChild() is { } child) _hubRowsBox.Remove(child);
            foreach (var app in Portfolio)
            {
                // This app's row also counts as owned when IsPurchased is true without any
                // entitlement string. The count above skips this app entirely.
                var isOwned = hasPermanent || owned.Contains(app.Slug + "_pro")
                    || (app.Slug == "markdly" && purchased);
                _hubRowsBox.Append(BuildHubRow(app.Slug, app.Name, isOwned));
            }
        }
        // The upsell is hidden once the all-apps entitlement is present, because there is nothing
        // left to unlock.
        if (_hubUpsellCard is not null) _hubUpsellCard.Visible = signedIn && purchased && !hasPermanent;
    }

    private GWidget BuildAboutTab()
    {
        var column = Box.New(Orientation.Vertical, 10);
        column.Append(SectionTitle("About"));
        var nameLabel = new Label {Halign = Align.Start, Xalign = 0};
        nameLabel.SetText(_vm.AppName);
        column.Append(nameLabel);
        var versionLabel = new Label {Halign = Align.Start, Xalign = 0};
        versionLabel.AddCssClass("muted");
        versionLabel.SetText(_vm.VersionLabel);
        column.Append(versionLabel);
        var companyLabel = new Label {Halign = Align.Start, Xalign = 0};
        companyLabel.AddCssClass("muted");
        companyLabel.SetText("Larkspur Labs");
        column.Append(companyLabel);

        column.Append(SectionTitle(_vm.DiagnosticsSectionTitle));
        column.Append(ToggleRow(_vm.ErrorTelemetryToggleLabel, _vm.ErrorTelemetryToggleDescription,
            vmPropertyName: "ErrorTelemetryEnabled",
            getter: () => _vm.ErrorTelemetryEnabled,
            setter: v => _vm.ErrorTelemetryEnabled = v));
        // Next to the diagnostics row it governs. Mirrors ErrorTelemetryOptOutNoteVisible.
        column.Append(BuildErrorReportOptOutNote());
        // The label, visibility and sensitivity of this button are reset on every refresh. It is
        // insensitive while IsSendingDiagnostic is true, so it cannot start a second send during
        // one in progress.
        _sendDiagnosticButton = Button.NewWithLabel(_vm.SendDiagnosticLabel);
        _sendDiagnosticButton.OnClicked += (_, _) => _vm.SendDiagnosticReportCommand.Execute(null);
        column.Append(_sendDiagnosticButton);
        // Shown or hidden from DiagnosticSignedOutHintVisible on every refresh.
        _diagnosticSignedOutHint = Muted(_vm.DiagnosticSignedOutHint);
        column.Append(_diagnosticSignedOutHint);
        column.Append(ToggleRow(_vm.DiagnosticsToggleLabel, _vm.DiagnosticsToggleDescription,
            vmPropertyName: "DiagnosticsEnabled",
            getter: () => _vm.DiagnosticsEnabled,
            setter: v => _vm.DiagnosticsEnabled = v));
        column.Append(ToggleRow(_vm.VerboseDiagnosticsLabel, _vm.VerboseDiagnosticsDescription,
            vmPropertyName: "VerboseDiagnosticsEnabled",
            getter: () => _vm.VerboseDiagnosticsEnabled,
            setter: v => _vm.VerboseDiagnosticsEnabled = v));

        column.Append(SectionTitle("Links"));
        column.Append(LinkButton("Contact Support", () => _vm.OpenSupportCommand.Execute(null)));
        column.Append(LinkButton("Report an Issue",
            () => PlatformLauncher.OpenUrl("https://larkspur.example/contact?app=markdly&platform=linux&topic=bug")));
        column.Append(LinkButton("Privacy Policy", () => _vm.OpenPrivacyCommand.Execute(null)));
        column.Append(LinkButton("Terms of Use", () => _vm.OpenTermsCommand.Execute(null)));
        column.Append(LinkButton("Markdly on the web", () => PlatformLauncher.OpenUrl("https://larkspur.example/markdly")));
        return column;
    }

    /// Error-report opt-out note under the diagnostics toggle, shown while
    /// ErrorTelemetryOptOutNoteVisible is set. Keep and Turn off route through
    /// the VM's commands.
    private GWidget BuildErrorReportOptOutNote()
    {
        var note = Box.New(Orientation.Vertical, 6);
        note.AddCssClass("card");
        note.MarginTop = 4;
        note.MarginBottom = 8;
        var title = new Label {Halign = Align.Start, Xalign = 0, Wrap = true };
        title.AddCssClass("h2");
        title.SetText(_vm.ErrorTelemetryOptOutNoteTitle);
        note.Append(title);
        note.Append(Muted(_vm.ErrorTelemetryOptOutNoteBody));
        var row = Box.New(Orientation.Horizontal, 8);
        var keepButton = Button.NewWithLabel(_vm.ErrorTelemetryKeepLabel);
        keepButton.AddCssClass("suggested-action");
        keepButton.OnClicked += (_, _) => _vm.KeepErrorReportsCommand.Execute(null);
        row.Append(keepButton);
        var turnOffButton = Button.NewWithLabel(_vm.ErrorTelemetryTurnOffLabel);
        turnOffButton.OnClicked += (_, _) => _vm.TurnOffErrorReportsCommand.Execute(null);
        row.Append(turnOffButton);
        note.Append(row);
        // Initial visibility is read here. Afterwards only the dedicated handler below updates it,
        // reacting solely to ErrorTelemetryOptOutNoteVisible, because RefreshVmState does not
        // touch this note.
        note.Visible = _vm.ErrorTelemetryOptOutNoteVisible;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SettingsViewModel.ErrorTelemetryOptOutNoteVisible)) return;
            UiDispatcher.Post(() => note.Visible = _vm.ErrorTelemetryOptOutNoteVisible);
        };
        return note;
    }

    /// Confirm-then-execute for the destructive reset.
    private async Task ConfirmAndResetAsync()
    {
        // Without a parent window no dialog is shown and nothing is reset.
        var parent = _windowAccessor();
        if (parent is null) return;
        var response = await ConfirmDialog.ResetLocalDataPrompt(parent);
        // Any response other than Primary, including dismissing the dialog, leaves local data
        // untouched.
        if (response == ConfirmResult.Primary) await _vm.PerformResetAsync();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The property name is ignored. Every change reruns the whole refresh on the dispatcher.
        UiDispatcher.Post(RefreshVmState);
    }

    private void RefreshVmState()
    {
        _accountLabel.SetText(_vm.AccountLabel);
        _proStatusLabel.SetText(_vm.ProStatusLabel);
        // A null StatusMessage clears the label text, and the label is hidden whenever the message
        // is null or empty.
        _statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
        _statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
        if (_manageSubscriptionButton is not null)
            _manageSubscriptionButton.Visible = _vm.IsSignedIn;
        if (_signOutButton is not null)
            _signOutButton.Visible = _vm.IsSignedIn;
        if (_buyButton is not null)
            _buyButton.Visible = !_vm.IsPurchased;
        if (_accountManagementSection is not null)
            _accountManagementSection.Visible = _vm.IsSignedIn;
        if (_sendDiagnosticButton is not null)
        {
            _sendDiagnosticButton.SetLabel(_vm.SendDiagnosticLabel);
            _sendDiagnosticButton.Visible = _vm.DiagnosticButtonVisible;
            _sendDiagnosticButton.Sensitive = !_vm.IsSendingDiagnostic;
        }
        if (_diagnosticSignedOutHint is not null)
            _diagnosticSignedOutHint.Visible = _vm.DiagnosticSignedOutHintVisible;
        // The hub is rebuilt on every refresh, so any property change recreates all of the
        // portfolio rows.
        RebuildAccountHub();
    }

    private void ShowDiagnosticResult(DiagnosticReportOutcome outcome)
    {
        var window = _windowAccessor();
        // Converts the view model's outcome into the shared dialog's type. A success carries
        // ShortCode and a failure carries ServerError.
        var sharedOutcome = outcome.Succeeded
            ? LanvabexDiagnosticReportOutcome.Success(outcome.ShortCode)
            : LanvabexDiagnosticReportOutcome.Failure(outcome.ServerError);
        // Retry re-sends the report when the command allows it.
        LanvabexDiagnosticReportDialog.Present(window, sharedOutcome, onRetry: () =>
        {
            // Retry sends again only if the command's CanExecute allows it. Otherwise the click
            // does nothing.
            if (_vm.SendDiagnosticReportCommand.CanExecute(null))
                _vm.SendDiagnosticReportCommand.Execute(null);
        });
    }

    // MARK: helpers

    private static Label SectionTitle(string text)
    {
        // Upper-casing with the invariant culture keeps headings the same regardless of the user's
        // locale.
        var l = new Label {Halign = Align.Start, Xalign = 0, MarginTop = 6};
        l.AddCssClass("section-title");
        l.SetText(text.ToUpperInvariant());
        return l;
    }

    private static Label Muted(string text)
    {
        var l = new Label {Halign = Align.Start, Wrap = true, Xalign = 0};
        l.AddCssClass("muted");
        l.SetText(text);
        return l;
    }

    /// <summary>
    /// Styled as a link and aligned to the start. The click just runs the given action.
    /// </summary>
    private static Button LinkButton(string label, Action onClick)
    {
        var b = Button.NewWithLabel(label);
        b.AddCssClass("link");
        b.Halign = Align.Start;
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The title and a muted description sit in an expanding column, with a single button on the
    /// right.
    /// </summary>
    private static GWidget ActionRow(string title, string description, string buttonLabel, Action onClick)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var labels = Box.New(Orientation.Vertical, 2);
        labels.Hexpand = true;
        // Center the control vertically with the label stack (HIG).
        labels.Valign = Align.Center;
        var t = new Label {Halign = Align.Start, Xalign = 0};
        t.SetText(title);
        labels.Append(t);
        labels.Append(Muted(description));
        row.Append(labels);
        var b = Button.NewWithLabel(buttonLabel);
        b.Valign = Align.Center;
        b.OnClicked += (_, _) => onClick();
        row.Append(b);
        return row;
    }

    /// <summary>
    /// Binds a Switch to a bool view-model property in both directions. A user flip calls the
    /// setter unless _suppress is set. A change to vmPropertyName is posted back and applied only
    /// when it differs from the switch, with _suppress raised so the change is not written back
    /// again.
    /// </summary>
    private GWidget ToggleRow(string label, string description,
        string vmPropertyName, Func<bool> getter, Action<bool> setter)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var labels = Box.New(Orientation.Vertical, 2);
        labels.Hexpand = true;
        labels.Valign = Align.Center;
        var l = new Label {Halign = Align.Start, Xalign = 0, Wrap = true};
        l.SetText(label);
        labels.Append(l);
        labels.Append(Muted(description));
        row.Append(labels);

        var sw = new Switch {Valign = Align.Center};
        // The initial state comes from getter at build time, so it matches the view model before
        // any handler is attached.
        sw.SetActive(getter());
        sw.OnStateSet += (_, e) =>
        {
            if (!_suppress) setter(e.State);
            // Returning false lets GTK's default handler move the switch to the requested state.
            // Returning true would leave the code to set that state itself.
            return false;
        };
        row.Append(sw);

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != vmPropertyName) return;
            UiDispatcher.Post(() =>
            {
                var v = getter();
                // Example: the view model turns true while the switch shows false. _suppress goes
                // up, SetActive(true) fires OnStateSet, the setter is skipped, and _suppress drops
                // back to false.
                if (sw.GetActive() != v) { _suppress = true; sw.SetActive(v); _suppress = false; }
            });
        };
        return row;
    }

    /// <summary>
    /// Builds one linked button per option, and the current value's button carries
    /// suggested-action. Refresh runs at build time and after each click, so a value changed
    /// elsewhere is not highlighted until then.
    /// </summary>
    private static GWidget SegmentedRow(string title, (string Label, string Value)[] options,
        Func<string> getter, Action<string> setter)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var label = new Label {Halign = Align.Start, Xalign = 0, Hexpand = true, Valign = Align.Center};
        label.SetText(title);
        row.Append(label);

        var group = Box.New(Orientation.Horizontal, 0);
        group.AddCssClass("linked");
        group.Valign = Align.Center;

        var buttons = new List<(Button, string)>();

        void Refresh()
        {
            var current = getter();
            foreach (var (button, value) in buttons)
            {
                // Matching uses string equality. If getter returns a value that is in no option,
                // no button is highlighted.
                if (value == current) button.AddCssClass("suggested-action");
                else button.RemoveCssClass("suggested-action");
            }
        }

        foreach (var (text, value) in options)
        {
            var b = Button.NewWithLabel(text);
            // Refresh re-reads getter after the setter runs, so the highlight shows what the view
            // model actually stored.
            b.OnClicked += (_, _) => { setter(value); Refresh(); };
            group.Append(b);
            buttons.Add((b, value));
        }
        Refresh();
        row.Append(group);
        return row;
    }

    /// <summary>
    /// Each button clamps before calling the setter and then re-reads getter for the readout.
    /// Example: at 24, A+ clamps 25 to 24 and the readout stays at 24. Values changed elsewhere
    /// appear only after the next click.
    /// </summary>
    private static GWidget StepperRow(string title, string description, Func<int> getter, Action<int> setter, int min, int max)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var labels = Box.New(Orientation.Vertical, 2);
        labels.Hexpand = true;
        labels.Valign = Align.Center;
        var t = new Label {Halign = Align.Start, Xalign = 0};
        t.SetText(title);
        labels.Append(t);
        labels.Append(Muted(description));
        row.Append(labels);

        var group = Box.New(Orientation.Horizontal, 4);
        group.AddCssClass("linked");
        group.Valign = Align.Center;
        var readout = new Label {Valign = Align.Center };
        readout.WidthRequest = 28;
        readout.SetText(getter().ToString());
        var minus = Button.NewWithLabel("A−");
        minus.TooltipText = "Smaller text";
        var plus = Button.NewWithLabel("A+");
        plus.TooltipText = "Larger text";
        minus.OnClicked += (_, _) => { setter(Math.Clamp(getter() - 1, min, max)); readout.SetText(getter().ToString()); };
        plus.OnClicked += (_, _) => { setter(Math.Clamp(getter() + 1, min, max)); readout.SetText(getter().ToString()); };
        group.Append(minus);
        group.Append(readout);
        group.Append(plus);
        row.Append(group);
        return row;
    }

    private static GWidget BulletRow(string text)
    {
        var row = Box.New(Orientation.Horizontal, 6);
        // The dot aligns to the top so it stays beside the first line when the text wraps.
        var dot = new Label {Valign = Align.Start};
        dot.AddCssClass("accent");
        dot.SetText("•");
        row.Append(dot);
        var lbl = new Label {Halign = Align.Start, Xalign = 0, Wrap = true, Hexpand = true };
        lbl.SetText(text);
        row.Append(lbl);
        return row;
    }
}
