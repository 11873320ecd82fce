/*
 * Builds the settings panel as a vertical box holding a six-tab notebook above a status line, and
 * wires each control either straight into AppSettings (saved on every change) or into
 * SettingsViewModel properties and commands. The constructor creates the shared labels, builds
 * every tab, subscribes to view-model events and then calls RefreshVmState once to sync widgets
 * with the current state. Later view-model changes are posted through UiDispatcher into the same
 * RefreshVmState, which updates only widgets kept in fields. Update and diagnostic outcomes arrive
 * as events and open separate dialogs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.ViewModels;
using GObject;
using Gtk;
using TalviDex;

namespace Diskaroo.Gtk;

/// <summary>
/// Settings dialog - Account, Appearance (theme, treemap colors), Scanning,
/// Privacy &amp; Support, Updates, About. Shows the shared
/// <see cref="SettingsViewModel"/> and writes user toggles back into
/// <see cref="AppSettings"/>. A status line sits below the notebook.
/// </summary>
internal sealed class SettingsView : Box
{
    // Cross-promo list of the studio's apps shown on the Account tab.
    // Each link goes to the studio's site.
    private static readonly (string Name, string Slug)[] LanvabexApps =
    {
        ("SayCopyPaste", "saycopypaste"),
        ("PrintScreen.ly", "norlato"),
        ("ASAPDF", "asapdf"),
        ("Diskaroo", "diskaroo"),
        ("Markdly", "markdly"),
        ("Terminal Tags", "terminaltags"),
        ("Sticki.ly", "stickily"),
        ("Scry", "scry"),
        ("Todoing.ly", "todoingly")
    };

    /// <summary>
    /// Source of live account, telemetry, diagnostics and update state; commands go back through
    /// it, while appearance and scanning choices bypass it and write AppSettings directly.
    /// </summary>
    private readonly SettingsViewModel _vm;
    private readonly AppSettings _settings;
    /// <summary>
    /// Called each time a dialog needs a parent window rather than captured once; the reset dialog
    /// allows it to return null, and the other dialogs pass its result straight through.
    /// </summary>
    private readonly System.Func<Window> _windowAccessor;

    private readonly Label _accountLabel;
    private readonly Label _proStatusLabel;
    private readonly Label _statusLabel;
    /// <summary>
    /// Stays null when the Privacy tab shows the signed-out hint instead of the button, so
    /// RefreshVmState must null-check it. Whether the button exists is decided once, at tab build
    /// time.
    /// </summary>
    private Button _sendDiagnosticButton = null!;   // assigned when the Diagnostics section builds
    private Widget _errorTelemetryReAskNote = null!; // assigned when the Privacy section builds
    /// <summary>
    /// Only the three account rows are collected here, so RefreshVmState can show or hide them by
    /// sign-in state; the app cross-promo rows are not tracked and stay visible.
    /// </summary>
    private readonly List<Widget> _accountDeepLinks = new();

    /// <summary>
    /// The window accessor is stored rather than a window, so dialogs opened later resolve their
    /// parent at that moment.
    /// </summary>
    public SettingsView(SettingsViewModel vm, AppSettings settings,
                        System.Func<Window> windowAccessor)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _settings = settings;
        _windowAccessor = windowAccessor;
        Hexpand = true;
        Vexpand = true;

        // Account/Pro status labels, shown on the Account tab.
        _accountLabel = new Label { Halign = Align.Start };
        _proStatusLabel = new Label { Halign = Align.Start };
        _statusLabel = new Label { Halign = Align.Start, Wrap = true };
        _statusLabel.AddCssClass("muted");

        // The account and status labels above must exist before this point, because
        // BuildAccountTab appends them and RefreshVmState later sets their text.
        var notebook = new Notebook { Hexpand = true, Vexpand = true };
        // Tab headers carry an icon over a title.
        notebook.AppendPage(WrapTab(BuildAccountTab()), TabHeader("avatar-default-symbolic", "Account"));
        notebook.AppendPage(WrapTab(BuildAppearanceTab()), TabHeader("applications-graphics-symbolic", "Appearance"));
        notebook.AppendPage(WrapTab(BuildScanningTab()), TabHeader("system-search-symbolic", "Scanning"));
        notebook.AppendPage(WrapTab(BuildPrivacyTab()), TabHeader("security-high-symbolic", "Privacy"));
        notebook.AppendPage(WrapTab(BuildUpdatesTab()), TabHeader("software-update-available-symbolic", "Updates"));
        notebook.AppendPage(WrapTab(BuildAboutTab()), TabHeader("dialog-information-symbolic", "About"));
        Append(notebook);

        // Status line OUTSIDE the tabs.
        var statusBox = GtkUi.Box(Orientation.Horizontal, 0);
        statusBox.MarginStart = 16;
        statusBox.MarginEnd = 16;
        statusBox.MarginTop = 4;
        statusBox.MarginBottom = 10;
        statusBox.Append(_statusLabel);
        Append(statusBox);

        // Every property change, whatever its name, triggers a full RefreshVmState, posted to the
        // UI dispatcher rather than run inside the event callback.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.DiagnosticResultReady += outcome =>
            UiDispatcher.Post(() => ShowDiagnosticResult(outcome));
        _vm.UpdateAvailable += version =>
            UiDispatcher.Post(() => ShowUpdateAvailable(version));
        // Runs after all tabs are built so the diagnostic button and re-ask note fields are
        // already assigned when it sets their state.
        RefreshVmState();
    }

    // ---- Tab headers -------------------------------------------------------

    /// <summary>Tab header is an icon above a title label.</summary>
    private static Widget TabHeader(string iconName, string label)
    {
        var header = GtkUi.Box(Orientation.Vertical, 2);
        header.Halign = Align.Center;
        var icon = Image.NewFromIconName(iconName);
        icon.Halign = Align.Center;
        header.Append(icon);
        var title = Label.New(label);
        title.Halign = Align.Center;
        header.Append(title);
        return header;
    }

    // ---- Tab wrapper -------------------------------------------------------

    /// <summary>
    /// Wrap a tab's content with a vertical scroll. The settings dialog is
    /// modal and has no native window resize affordance, so a tall tab
    /// (the Account tab on a small window) would otherwise place its
    /// content off-screen with no way to reach the lower buttons.
    /// </summary>
    private static Widget WrapTab(Widget content)
    {
        // The inner box adds fixed margins around the tab content; the scroller lets a tab taller
        // than the dialog still reach its lowest controls.
        var scroller = new ScrolledWindow
        {
            Hexpand = true,
            Vexpand = true,
        };
        var inner = GtkUi.Box(Orientation.Vertical, 12);
        inner.MarginStart = 18;
        inner.MarginEnd = 18;
        inner.MarginTop = 16;
        inner.MarginBottom = 16;
        inner.Append(content);
        scroller.SetChild(inner);
        return scroller;
    }

    // ---- Tabs --------------------------------------------------------------

    private Widget BuildAccountTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("Account"));
        // Pro status + account label.
        panel.Append(_proStatusLabel);
        panel.Append(_accountLabel);
        var syncBtn = Button.NewWithLabel("Sync purchases");
        syncBtn.OnClicked += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        panel.Append(syncBtn);
        var signOut = Button.NewWithLabel("Sign out");
        signOut.AddCssClass("destructive-action");
        signOut.OnClicked += (_, _) => _vm.SignOutCommand.Execute(null);
        panel.Append(signOut);
        // Sign-in sync prompt + account deep links.
        var syncHint = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        syncHint.AddCssClass("muted");
        syncHint.SetText("Already bought Diskaroo? Sign in to sync purchases.");
        panel.Append(syncHint);
        foreach (var item in new[] { "Manage devices", "Export my data", "Delete account" })
        {
            // Accent-colored underlined link rows.
            var linkButton = LinkButton(item, () => PlatformLauncher.OpenUrl("https://sunfield.example/account"));
            // Recorded so RefreshVmState can toggle visibility; all three rows open the same
            // account page.
            _accountDeepLinks.Add(linkButton);
            panel.Append(linkButton);
        }

        // Cross-promo of the studio's apps on the Account tab.
        panel.Append(SectionTitle("Your Sunfield apps"));
        // Each entry's slug is appended to a fixed site prefix to form the link target.
        foreach (var (name, slug) in LanvabexApps)
        {
            panel.Append(LinkButton(name, () => PlatformLauncher.OpenUrl("https://sunfield.example/" + slug)));
        }
        return panel;
    }

    private Widget BuildAppearanceTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("Appearance"));
        var row = Box.New(Orientation.Horizontal, 8);
        row.Append(GtkUi.LeadLabel("Theme", true));
        var combo = DropDown.NewFromStrings(new[] { "System", "Light", "Dark" });
        // Relies on AppAppearance's integer values matching the list order: System is 0, Light 1,
        // Dark 2, so a stored Dark preselects index 2. The selection is set before the notify
        // handler is attached, so this initial value is not saved back.
        combo.SetSelected((uint)(int)_settings.Appearance);
        combo.OnNotify += (_, e) =>
        {
            // OnNotify fires for every property change on the drop-down; only the selected index
            // is meant to update settings.
            if (e.Pspec.GetName() != "selected") return;
            // The chosen index is cast back to the enum, then saved and applied at once, so the
            // theme switches without a restart.
            _settings.Appearance = (AppAppearance)(int)combo.GetSelected();
            _settings.Save();
            DiskarooTheme.Apply(_settings.Appearance);
        };
        row.Append(combo);
        panel.Append(row);

        // The Treemap color picker (ColorMode: by folder vs by file type)
        // sits right under the theme row.
        var colorRow = Box.New(Orientation.Horizontal, 8);
        colorRow.Append(GtkUi.LeadLabel("Treemap colors", true));
        var modeCombo = DropDown.NewFromStrings(new[] { "By folder", "By file type" });
        // Same index-to-enum mapping as the theme row: By folder is 0 and By file type is 1 in
        // TreemapColorMode. Nothing is applied here beyond saving the setting.
        modeCombo.SetSelected((uint)(int)_settings.ColorMode);
        modeCombo.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected") return;
            _settings.ColorMode = (TreemapColorMode)(int)modeCombo.GetSelected();
            _settings.Save();
        };
        colorRow.Append(modeCombo);
        panel.Append(colorRow);

        return panel;
    }

    private Widget BuildScanningTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("Scanning"));
        panel.Append(MakeSwitchRow("Show hidden files", _settings.ShowHiddenFiles,
            v => { _settings.ShowHiddenFiles = v; _settings.Save(); }));
        var depthRow = Box.New(Orientation.Horizontal, 8);
        depthRow.Append(GtkUi.LeadLabel("Max scan depth", true));
        var depthSpin = SpinButton.NewWithRange(0, 50, 1);
        // The stored depth is clamped to the spinner's 0 to 50 range for display only; a stored 80
        // shows as 50 but stays 80 in settings until the user moves the spinner.
        depthSpin.SetValue(System.Math.Clamp(_settings.MaxScanDepth, 0, 50));
        // Attached after SetValue so the initial value does not trigger a save; each later step
        // writes and saves the integer value immediately.
        depthSpin.OnValueChanged += (_, _) => { _settings.MaxScanDepth = depthSpin.GetValueAsInt(); _settings.Save(); };
        depthRow.Append(depthSpin);
        panel.Append(depthRow);
        panel.Append(Muted("0 means unlimited. Applies to the next scan."));
        // The Scanning tab closes with a muted reassurance line about the
        // fast scanner and its fallback.
        var fastScanHint = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        fastScanHint.AddCssClass("muted");
        fastScanHint.SetText("Fast scanning is always on, with an automatic fallback on spinning disks.");
        panel.Append(fastScanHint);
        return panel;
    }

    private Widget BuildPrivacyTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("Privacy & Support"));
        panel.Append(MakeSwitchRow("Share usage analytics", _vm.TelemetryEnabled,
            v => _vm.TelemetryEnabled = v));
        // Description texts and toggle labels on this tab are read once at build time;
        // RefreshVmState does not update them later.
        panel.Append(Muted(_vm.TelemetryDescription));
        panel.Append(MakeSwitchRow(_vm.ErrorTelemetryToggleLabel, _vm.ErrorTelemetryEnabled,
            v => _vm.ErrorTelemetryEnabled = v));
        panel.Append(Muted(_vm.ErrorTelemetryToggleDescription));
        _errorTelemetryReAskNote = Muted("We couldn't read your last choice here. Pick again above.");
        // Visible only while the view model reports that the stored error-telemetry choice needs
        // asking again; RefreshVmState keeps this in sync afterward.
        _errorTelemetryReAskNote.Visible = _vm.ErrorTelemetryNeedsReAsk;
        panel.Append(_errorTelemetryReAskNote);

        panel.Append(LinkButton("Contact Support", () => _vm.OpenSupportCommand.Execute(null)));
        panel.Append(LinkButton("Report an Issue", () => PlatformLauncher.OpenUrl("https://sunfield.example/contact?app=diskaroo&platform=linux&topic=bug")));
        panel.Append(LinkButton("Privacy Policy", () => _vm.OpenPrivacyCommand.Execute(null)));
        panel.Append(LinkButton("Terms of Service", () => _vm.OpenTermsCommand.Execute(null)));

        // --- Diagnostics section, member-only like the rest of the app -------
        panel.Append(SectionTitle(_vm.DiagnosticsSectionTitle));
        // This branch is chosen once. If the user signs in after the tab is built, the hint
        // remains and no button appears until the view is rebuilt.
        if (_vm.DiagnosticButtonVisible)
        {
            // Kept so RefreshVmState() can flip its label/sensitivity when
            // IsSendingDiagnostic changes, without rebuilding the tab.
            _sendDiagnosticButton = Button.NewWithLabel(_vm.SendDiagnosticLabel);
            _sendDiagnosticButton.OnClicked += (_, _) => _vm.SendDiagnosticReportCommand.Execute(null);
            panel.Append(_sendDiagnosticButton);
        }
        else
        {
            panel.Append(Muted(_vm.DiagnosticSignedOutHint));
        }
        // The toggles render always, signed in or not.
        panel.Append(MakeSwitchRow(_vm.DiagnosticsToggleLabel, _vm.DiagnosticsEnabled,
            v => _vm.DiagnosticsEnabled = v));
        // Unlike the send button, these toggles do not depend on sign-in state.
        panel.Append(Muted(_vm.DiagnosticsToggleDescription));
        panel.Append(MakeSwitchRow(_vm.VerboseDiagnosticsToggleLabel, _vm.VerboseDiagnosticsEnabled,
            v => _vm.VerboseDiagnosticsEnabled = v));
        return panel;
    }

    private Widget BuildUpdatesTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("Updates"));
        var btn = Button.NewWithLabel("Check for Updates…");
        btn.OnClicked += (_, _) => _vm.CheckForUpdatesCommand.Execute(null);
        panel.Append(btn);
        panel.Append(SectionTitle("Early access"));
        panel.Append(MakeSwitchRow("Install beta updates", _vm.BetaUpdatesEnabled,
            v => _vm.BetaUpdatesEnabled = v));
        panel.Append(Muted(_vm.BetaUpdatesDescription));
        return panel;
    }

    private Widget BuildAboutTab()
    {
        var panel = Box.New(Orientation.Vertical, 10);
        panel.Append(SectionTitle("About"));
        var versionLabel = new Label { Halign = Align.Start };   // editorial - not default centered
        versionLabel.SetText(_vm.VersionLabel);
        panel.Append(versionLabel);
        var studio = new Label { Halign = Align.Start };         // editorial - not default centered
        studio.AddCssClass("muted");
        studio.SetText("Sunfield Labs");
        panel.Append(studio);
        panel.Append(LinkButton("sunfield.example", () => PlatformLauncher.OpenUrl("https://sunfield.example")));

        panel.Append(SectionTitle("Advanced"));
        // "Reset & clear local data" confirms in a Cancel/Reset dialog before
        // clearing.
        var reset = Button.NewWithLabel("Reset & clear local data");
        reset.AddCssClass("destructive-action");
        reset.Halign = Align.Start;
        reset.OnClicked += (_, _) => ConfirmReset();
        panel.Append(reset);
        return panel;
    }

    private void ConfirmReset()
    {
        // "Reset Diskaroo?" message dialog with Cancel/Reset.
        var win = Window.New();
        win.Title = "Diskaroo";
        win.SetModal(true);
        win.SetResizable(false);
        win.AddCssClass("diskaroo-root");
        // The parent is optional: a null result leaves the dialog without a transient parent
        // instead of failing.
        var parent = _windowAccessor();
        if (parent is not null) win.SetTransientFor(parent);
        // Fixes the width at 420 while -1 leaves the height to the content's natural size.
        win.SetDefaultSize(420, -1);

        var body = GtkUi.Box(Orientation.Vertical, 10);
        body.MarginStart = 24;
        body.MarginEnd = 24;
        body.MarginTop = 20;
        body.MarginBottom = 20;

        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText("Reset Diskaroo?");
        body.Append(title);

        var message = new Label { Halign = Align.Start, Wrap = true, Xalign = 0, MaxWidthChars = 46 };
        message.AddCssClass("muted");
        message.SetText("This signs you out and clears local data. You'll need to sign in again. Continue?");
        body.Append(message);

        var row = GtkUi.Box(Orientation.Horizontal, 8);
        row.Halign = Align.End;
        row.MarginTop = 8;

        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("cta-ghost");
        cancel.OnClicked += (_, _) => win.Close();
        row.Append(cancel);

        var resetButton = Button.NewWithLabel("Reset");
        resetButton.AddCssClass("cta-danger");
        resetButton.OnClicked += (_, _) =>
        {
            // The dialog is closed before the reset command runs, so the reset work never runs
            // with the confirmation still on screen.
            win.Close();
            _vm.ResetAndClearCommand.Execute(null);
        };
        row.Append(resetButton);
        body.Append(row);

        win.SetChild(body);
        // Makes Cancel the default widget, so pressing Enter dismisses the dialog rather than
        // resetting.
        win.SetDefaultWidget(cancel);
        win.Present();
    }

    // ---- Handlers ----------------------------------------------------------

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Posting defers the refresh to the UI dispatcher, so widgets are touched there and not
        // from the thread that raised the change.
        UiDispatcher.Post(RefreshVmState);
    }

    private void RefreshVmState()
    {
        _accountLabel.SetText(_vm.AccountLabel);
        _proStatusLabel.SetText(_vm.ProStatusLabel);
        // A null or empty status message leaves blank text and hides the label, so the status line
        // takes no visible space.
        _statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
        _statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);

        // Account deep links are signed-in-only.
        foreach (var link in _accountDeepLinks)
        {
            // Signed-out users see none of the account rows; they reappear on the next refresh
            // after sign-in.
            link.Visible = _vm.IsSignedIn;
        }

        // Both checks cover fields declared non-null but possibly never assigned; the diagnostic
        // button is missing whenever the tab built the signed-out hint.
        if (_sendDiagnosticButton is not null)
        {
            _sendDiagnosticButton.SetLabel(_vm.SendDiagnosticLabel);
            _sendDiagnosticButton.Sensitive = !_vm.IsSendingDiagnostic;
        }

        if (_errorTelemetryReAskNote is not null)
        {
            _errorTelemetryReAskNote.Visible = _vm.ErrorTelemetryNeedsReAsk;
        }
    }

    // ---- Shared dialogs + native updater -----------------------------------

    /// <summary>
    /// Native update dialog for an available update, shown when the view
    /// model reports one.
    /// </summary>
    private void ShowUpdateAvailable(string version)
    {
        // A null, empty or whitespace version is shown as "the latest version". The install task
        // is started and discarded, so any failure surfaces only through the view model, and null
        // is passed as the final callback.
        UpdateAvailableDialog.Present(
            _windowAccessor(),
            string.IsNullOrWhiteSpace(version) ? "the latest version" : version,
            () => { _ = _vm.InstallUpdateAsync(); },
            null);
    }

    /// <summary>
    /// Outcome dialog for a member diagnostic report submission, shown after
    /// the button's own "Sending..." state resolves.
    /// </summary>
    private void ShowDiagnosticResult(DiagnosticReportOutcome outcome)
    {
        var parent = _windowAccessor();
        // Converts the view-model outcome into the shared dialog's outcome type: success carries
        // the short code, failure the server error. The dialog's retry action re-runs the same
        // send command, which leads back here.
        var shared = outcome.Succeeded
            ? LanvabexDiagnosticReportOutcome.Success(outcome.ShortCode)
            : LanvabexDiagnosticReportOutcome.Failure(outcome.ServerError);
        LanvabexDiagnosticReportDialog.Present(
            parent,
            shared,
            () => _vm.SendDiagnosticReportCommand.Execute(null));
    }

    // ---- Helpers -----------------------------------------------------------

    private static Label SectionTitle(string text)
    {
        // ALL-CAPS letter-spaced muted section header.
        var label = new Label { Halign = Align.Start, MarginTop = 6 };
        label.AddCssClass("section-title");
        label.SetText(text.ToUpperInvariant());
        return label;
    }

    private static Label Muted(string text)
    {
        var label = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        label.AddCssClass("muted");
        label.SetText(text);
        return label;
    }

    /// <summary>
    /// Link-style row button, shared by the About tab, the account deep
    /// links and the Privacy section.
    /// </summary>
    private static Button LinkButton(string label, System.Action onClick)
        => GtkUi.LinkRow(label, onClick);

    /// <summary>
    /// Settings-style switch row: label text, then a toggle floated right.
    /// </summary>
    private static Widget MakeSwitchRow(string label, bool initial, System.Action<bool> onToggle)
    {
        // The label expands horizontally so the switch is pushed to the right edge, and wraps if
        // the text is long.
        var row = Box.New(Orientation.Horizontal, 8);

        var text = new Label { Halign = Align.Start, Hexpand = true, Wrap = true, Xalign = 0 };
        text.SetText(label);
        row.Append(text);

        var switcher = new Switch { Valign = Align.Center };
        // The initial state is set before the handler is attached, so building the row does not
        // call onToggle.
        switcher.SetActive(initial);
        // Returning false lets GTK's default handler commit the new state; returning true would
        // leave the switch where it was.
        switcher.OnStateSet += (_, e) => { onToggle(e.State); return false; };
        row.Append(switcher);

        return row;
    }
}
