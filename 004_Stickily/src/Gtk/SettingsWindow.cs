/*
 * Builds a scrollable settings window whose sections mirror a SettingsWindowViewModel: account and
 * subscription, the user's apps, cloud sync, launch at login, Auto Sticki shortcuts, privacy,
 * updates and diagnostics. Sections that never change shape are built once in the constructor.
 * Sections that depend on sign-in, Pro status or view-model lists sit inside host boxes that are
 * cleared and rebuilt. View-model property changes, diagnostic results and update-check results
 * are all posted through TalviDex.UiDispatcher before any widget is touched. Between rebuilds,
 * RefreshVmState patches remembered label, button and spinner handles in place, and closing the
 * window detaches the view model.
 */
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.OAuthClient;
using TalviDex;
using Gtk;
using Pango;
using Stickily.ViewModels;
using Action = System.Action;

namespace Stickily.Gtk;

internal sealed class SettingsWindow : ApplicationWindow
{
    /// <summary>
    /// Single source of state and commands; every button and switch in the window reads from or
    /// writes back to it.
    /// </summary>
    private readonly SettingsWindowViewModel _vm;
    private readonly Label _statusLabel;
    private readonly Label _updateLabel;
    /// <summary>
    /// Host boxes are placed in the layout once and never replaced. Only their children are cleared
    /// and rebuilt, so each section keeps its position in the window across rebuilds.
    /// </summary>
    private readonly Box _accountHost;
    private readonly Box _appsHost;
    private readonly Box _diagButtonHost;
    private readonly Box _errorReportsHost;
    private readonly Box _autoStickiHost;

    // Label handles for surgical updates that don't require a full rebuild.
    private Label? _lastSyncValue;
    private Label? _subscriptionStatusValue;
    private Label? _accountValue;
    private Button? _sendDiagnosticButton;
    private Button? _syncPurchasesButton;
    private Spinner? _syncPurchasesSpinner;
    /// <summary>
    /// Non-null only while the signed-out account section is built. Each account rebuild resets it
    /// to null, and it is set again only on the unauthenticated branch.
    /// </summary>
    private LanvabexProviderButtons? _providerPicker;

    // Snapshot of which sections were built for which auth/pro state, so we
    // can rebuild only when those change.
    private bool _builtAuthenticated;
    private bool _builtPro;

    /// <summary>
    /// Construction order matters. The labels and host boxes must exist before the Build* helpers
    /// run, because BuildUpdatesCard appends _updateLabel and BuildDiagnosticsCard appends and
    /// fills _errorReportsHost; a null field there would break the layout.
    /// </summary>
    public SettingsWindow(Application app, SettingsWindowViewModel vm)
    {
        _vm = vm;
        Application = app;
        Title = "Settings";
        SetDefaultSize(460, 560);
        Resizable = false;
        AddCssClass("stickily-root");

        _statusLabel = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        _statusLabel.AddCssClass("muted");
        _updateLabel = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        _updateLabel.AddCssClass("muted");

        _accountHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        _appsHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        _diagButtonHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        _errorReportsHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        _autoStickiHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);

        var content = TalviDex.GtkUi.Box(Orientation.Vertical, 16);
        content.MarginStart = 16;
        content.MarginEnd = 16;
        content.MarginTop = 14;
        content.MarginBottom = 14;
        content.Append(Section("Account", _accountHost));
        // The apps and Auto Sticki hosts are appended bare, not through Section, because their
        // rebuild methods add their own titled Section. Hiding _appsHost therefore hides its title
        // too.
        content.Append(_appsHost);
        content.Append(Section("Cloud Sync", BuildCloudSyncCard()));
        content.Append(Section("General", BuildGeneralCard()));
        content.Append(_autoStickiHost);
        content.Append(Section("Privacy & Support", BuildPrivacyCard()));
        content.Append(Section("Updates", BuildUpdatesCard()));
        content.Append(Section("Help & Diagnostics", BuildDiagnosticsCard()));
        content.Append(BuildLegalFooter());

        var scroller = new ScrolledWindow
        {
            Hexpand = true,
            Vexpand = true
        };
        // Never scroll horizontally, and scroll vertically only when the content is taller than
        // the window. Wrapping labels then reflow to the fixed width instead of widening the page.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(content);

        var outer = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        outer.Append(scroller);

        var statusFooter = TalviDex.GtkUi.Box(Orientation.Horizontal, 0);
        statusFooter.MarginStart = 16;
        statusFooter.MarginEnd = 16;
        statusFooter.MarginTop = 4;
        statusFooter.MarginBottom = 10;
        statusFooter.Append(_statusLabel);
        outer.Append(statusFooter);
        SetChild(outer);

        // The host sections are filled only after the window tree is set. This first account
        // rebuild also records the auth and Pro snapshot that later property changes are compared
        // against.
        RebuildAccountSection();
        RebuildAppsSection();
        RebuildDiagnosticButtonRow();
        RebuildAutoStickiSection();

        // Handlers are attached after the first build, so a change can only rebuild sections that
        // already exist. Each handler hands its widget work to UiDispatcher.Post instead of doing
        // it inline.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.DiagnosticResultReady += outcome =>
        {
            TalviDex.UiDispatcher.Post(() => ShowDiagnosticResult(outcome));
        };
        _vm.UpdateCheckReady += result =>
        {
            TalviDex.UiDispatcher.Post(async () =>
            {
                await UpdatePrompt.PresentAsync(result, this, _vm.SetUpdateStatus);
            });
        };
        // Returning false from close-request lets GTK go on and close the window. Detach runs
        // first so the view model can drop whatever it holds for this window.
        OnCloseRequest += (_, _) =>
        {
            _vm.Detach();
            return false;
        };
        // Fills the status, update and value labels, whose texts were not all set while the
        // sections were being built.
        RefreshVmState();
        // Not awaited. The apps list is re-rendered later through the LanvabexApps branch of
        // OnVmPropertyChanged.
        _vm.LoadLanvabexAppsAsync();
    }

    /// <summary>
    /// Stacks an upper-cased title above the body wrapped in a card, 6 px apart.
    /// </summary>
    private static Widget Section(string title, Widget body)
    {
        var wrapper = TalviDex.GtkUi.Box(Orientation.Vertical, 6);
        wrapper.Append(SectionTitle(title));
        wrapper.Append(Carded(body));
        return wrapper;
    }

    /// <summary>
    /// Changes the body's own margins in place, giving 14 px left and right and 12 px top and
    /// bottom of padding inside the card.
    /// </summary>
    private static Widget Carded(Widget body)
    {
        var card = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        card.AddCssClass("card");
        body.MarginStart = 14;
        body.MarginEnd = 14;
        body.MarginTop = 12;
        body.MarginBottom = 12;
        card.Append(body);
        return card;
    }

    private static Box CardBody()
    {
        return TalviDex.GtkUi.Box(Orientation.Vertical, 10);
    }

    // MARK: - Account
    private void RebuildAccountSection()
    {
        ClearChildren(_accountHost);
        // Records the state this build reflects. OnVmPropertyChanged compares against these two
        // flags to skip rebuilds when auth or Pro is re-announced unchanged.
        _builtAuthenticated = _vm.IsAuthenticated;
        _builtPro = _vm.IsPro;
        // Clears every remembered handle before rebuilding, so RefreshVmState never updates a
        // widget that has been removed. Handles not recreated on this branch stay null.
        _providerPicker = null;
        _syncPurchasesButton = null;
        _syncPurchasesSpinner = null;
        _subscriptionStatusValue = null;
        _accountValue = null;

        var body = CardBody();
        AppendAccountSurfaces(body);

        var accountBadgeRow = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        var subStatus = new Label
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0
        };
        subStatus.SetText(_vm.SubscriptionStatusLabel);
        _subscriptionStatusValue = subStatus;
        accountBadgeRow.Append(subStatus);
        if (_vm.IsPro)
        {
            var signOut = Button.NewWithLabel("Sign out");
            signOut.AddCssClass("destructive-action");
            signOut.OnClicked += (_, _) => _vm.SignOutCommand.Execute(null);
            accountBadgeRow.Append(signOut);
        }
        else if (_vm.IsAuthenticated)
        {
            var seePlans = Button.NewWithLabel("See plans");
            seePlans.OnClicked += (_, _) => _vm.SeePlansCommand.Execute(null);
            accountBadgeRow.Append(seePlans);
        }
        body.Append(accountBadgeRow);

        if (_vm.IsAuthenticated)
        {
            // Only signed-in builds get an Account value row, so _accountValue stays null when
            // signed out and RefreshVmState skips it.
            _accountValue = ValueRowInto(body, "Account", _vm.AccountDisplayValue);
            if (!_vm.IsPro)
            {
                var signOut = Button.NewWithLabel("Sign out");
                signOut.AddCssClass("destructive-action");
                signOut.Halign = Align.Start;
                signOut.OnClicked += (_, _) => _vm.SignOutCommand.Execute(null);
                body.Append(signOut);
            }
        }
        else
        {
            var picker = new LanvabexProviderButtons(LanvabexProviderButtonStyle.Light("#FFD93D"));
            // The sign-in task is discarded rather than awaited. Busy-state handling lives inside
            // SignInFromSettingsAsync.
            picker.ProviderTapped += (_, hint) => _ = SignInFromSettingsAsync(hint);
            _providerPicker = picker;
            body.Append(picker);
            body.Append(Muted("Sticki.ly is a subscription. Sign in to start a 7-day free trial or restore your access."));
        }

        if (_vm.IsPro)
        {
            var manage = Button.NewWithLabel("Manage Subscription");
            manage.Halign = Align.Start;
            manage.OnClicked += (_, _) => _vm.ManageAccountCommand.Execute(null);
            body.Append(manage);
        }
        else if (_vm.IsAuthenticated)
        {
            var seePlansLink = Button.NewWithLabel("See plans");
            seePlansLink.Halign = Align.Start;
            seePlansLink.OnClicked += (_, _) => _vm.SeePlansCommand.Execute(null);
            body.Append(seePlansLink);
        }

        var syncButton = Button.New();
        var syncRow = TalviDex.GtkUi.Box(Orientation.Horizontal, 6);
        var syncSpinner = new Spinner { Visible = false };
        syncRow.Append(syncSpinner);
        syncRow.Append(Label.New("Sync purchases"));
        syncButton.SetChild(syncRow);
        syncButton.Halign = Align.Start;
        // The same rule is reapplied on every refresh in RefreshVmState: enabled only when signed
        // in and no purchase sync is running.
        syncButton.Sensitive = _vm.IsAuthenticated && !_vm.IsSyncingPurchases;
        syncButton.OnClicked += (_, _) =>
        {
            // Rechecks CanExecute at click time, because sensitivity is only updated when
            // RefreshVmState runs.
            if (_vm.SyncPurchasesCommand.CanExecute(null))
            {
                _vm.SyncPurchasesCommand.Execute(null);
            }
        };
        _syncPurchasesButton = syncButton;
        _syncPurchasesSpinner = syncSpinner;
        body.Append(syncButton);

        if (!_vm.IsAuthenticated)
        {
            body.Append(Muted("Already paid? Sign in to sync purchases."));
        }

        if (_vm.IsAuthenticated)
        {
            // All three rows run the same OpenAccountPageCommand; only their labels differ.
            body.Append(AccountLinkRow("Manage devices"));
            body.Append(AccountLinkRow("Export my data"));
            body.Append(AccountLinkRow("Delete account"));
        }

        var resetButton = Button.NewWithLabel("Reset & clear local data");
        resetButton.AddCssClass("destructive-action");
        resetButton.Halign = Align.Start;
        resetButton.OnClicked += (_, _) => ShowResetConfirm();
        body.Append(resetButton);

        _accountHost.Append(body);
    }

    /// <summary>
    /// Adds the highlighted account card above the badge row. Signed out, nothing is added. With
    /// Pro, the card shows the Pro title, the signed-in account when it is not blank, an owned-apps
    /// footnote when CrossAppEntitlements is non-empty, and an account-page link. Without Pro, a
    /// card appears only when at least one entitlement exists.
    /// </summary>
    private void AppendAccountSurfaces(Box body)
    {
        if (!_vm.IsAuthenticated)
        {
            return;
        }

        var ownedCount = _vm.CrossAppEntitlements.Count;
        if (_vm.IsPro)
        {
            var card = AccountCard();
            var titleRow = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
            var check = Image.NewFromIconName("emblem-ok-symbolic");
            check.PixelSize = 16;
            check.Valign = Align.Center;
            titleRow.Append(check);
            var label = Label.New("Sticki.ly Pro");
            label.AddCssClass("stickily-account-card-title");
            label.Halign = Align.Start;
            label.Valign = Align.Center;
            titleRow.Append(label);
            card.Append(titleRow);
            if (!string.IsNullOrWhiteSpace(_vm.AccountDisplayValue))
            {
                var account = new Label
                {
                    Halign = Align.Start,
                    Xalign = 0f,
                    Wrap = true
                };
                account.AddCssClass("stickily-account-card-sub");
                account.SetText("Signed in as " + _vm.AccountDisplayValue);
                card.Append(account);
            }

            if (ownedCount > 0)
            {
                var footnote = new Label
                {
                    Halign = Align.Start,
                    Xalign = 0f,
                    Wrap = true
                };
                footnote.AddCssClass("stickily-account-card-sub");
                // Picks singular or plural wording. For example, a count of 1 gives the single-app
                // sentence and 3 gives the plural form with the number.
                footnote.SetText(ownedCount == 1
                    ? "You also own 1 other Kestrel Pro app on this account."
                    : $"You also own {ownedCount} other Kestrel Pro apps on this account.");
                card.Append(footnote);
            }

            var manageLink = Button.NewWithLabel("Manage at kestrel.example/account ↗");
            manageLink.AddCssClass("stickily-account-card-link");
            manageLink.Halign = Align.Start;
            manageLink.OnClicked += (_, _) => _vm.OpenAccountPageCommand.Execute(null);
            card.Append(manageLink);

            body.Append(card);
            // Returns early so the non-Pro ownership card below is never added for Pro users.
            return;
        }

        if (ownedCount > 0)
        {
            var card = AccountCard();
            var title = new Label
            {
                Halign = Align.Start,
                Xalign = 0f,
                Wrap = true
            };
            title.AddCssClass("stickily-account-card-title");
            title.SetText(ownedCount == 1
                ? "You own 1 Kestrel Pro app on this account."
                : $"You own {ownedCount} Kestrel Pro apps on this account.");
            card.Append(title);

            var sub = new Label
            {
                Halign = Align.Start,
                Xalign = 0f,
                Wrap = true
            };
            sub.AddCssClass("stickily-account-card-sub");
            sub.SetText("Sticki.ly Pro is a separate purchase. Add it for unlimited Stickis and cloud sync across your devices.");
            card.Append(sub);
            body.Append(card);
        }
    }

    private static Box AccountCard()
    {
        var card = TalviDex.GtkUi.Box(Orientation.Vertical, 4);
        card.AddCssClass("stickily-account-card");
        return card;
    }

    /// <summary>
    /// Marks the provider picker busy for the length of the view-model sign-in. The reset is posted
    /// in finally, so it happens even when sign-in throws.
    /// </summary>
    private async Task SignInFromSettingsAsync(ProviderHint hint)
    {
        if (_providerPicker is { } picker)
        {
            picker.IsBusy = true;
        }

        try
        {
            await _vm.SignInFromSettingsAsync(hint);
        }
        finally
        {
            TalviDex.UiDispatcher.Post(() =>
            {
                // Rereads the field instead of reusing the local from above. If sign-in changed
                // auth, the account section has been rebuilt and the field is null, so no stale
                // picker is touched.
                if (_providerPicker is { } p)
                {
                    p.IsBusy = false;
                }
            });
        }
    }

    private Widget AccountLinkRow(string label)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.Halign = Align.Start;
        button.OnClicked += (_, _) => _vm.OpenAccountPageCommand.Execute(null);
        return button;
    }

    /// <summary>
    /// Shows a modal confirmation window attached to this window. Nothing is reset unless the
    /// destructive button is pressed; Cancel only closes the dialog.
    /// </summary>
    private void ShowResetConfirm()
    {
        var dialog = Window.New();
        dialog.Title = "Reset & clear local data";
        dialog.SetModal(true);
        dialog.SetTransientFor(this);
        // A height of -1 leaves the height unset, so the dialog takes the natural height of its
        // content at 400 px wide.
        dialog.SetDefaultSize(400, -1);
        dialog.AddCssClass("stickily-root");

        var body = TalviDex.GtkUi.Box(Orientation.Vertical, 14);
        body.MarginStart = 22;
        body.MarginEnd = 22;
        body.MarginTop = 22;
        body.MarginBottom = 22;

        var title = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        title.AddCssClass("h2");
        title.SetText("Reset & clear local data");
        body.Append(title);

        var message = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        message.AddCssClass("muted");
        message.SetText("This signs you out and clears local data. You'll need to sign in again. Continue?");
        body.Append(message);

        var buttonRow = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        buttonRow.Halign = Align.End;
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => dialog.Close();
        var confirm = Button.NewWithLabel("Reset & clear local data");
        confirm.AddCssClass("destructive-action");
        confirm.OnClicked += (_, _) =>
        {
            // Closes the dialog before running the reset. The command then runs only when it can
            // execute at that moment.
            dialog.Close();
            if (_vm.ResetLocalDataCommand.CanExecute(null))
            {
                _vm.ResetLocalDataCommand.Execute(null);
            }
        };
        buttonRow.Append(cancel);
        buttonRow.Append(confirm);
        body.Append(buttonRow);

        dialog.SetChild(body);
        dialog.Present();
    }

    // MARK: - Apps
    private void RebuildAppsSection()
    {
        ClearChildren(_appsHost);
        if (!_vm.IsAuthenticated)
        {
            _appsHost.Visible = false;
            return;
        }

        _appsHost.Visible = true;

        var body = CardBody();
        foreach (var ent in _vm.LanvabexApps)
        {
            var row = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
            var nameLabel = new Label
            {
                Halign = Align.Start,
                Hexpand = true,
                Xalign = 0f,
                Ellipsize = EllipsizeMode.End
            };
            // Falls back to the app slug when the display name is null, empty or whitespace.
            nameLabel.SetText(string.IsNullOrWhiteSpace(ent.DisplayName) ? ent.AppSlug : ent.DisplayName);
            row.Append(nameLabel);

            if (ent.Active)
            {
                var pill = Label.New("Pro");
                pill.AddCssClass("pill");
                pill.AddCssClass("stickily-badge");
                pill.Valign = Align.Center;
                row.Append(pill);
            }
            else
            {
                var dash = new Label { Valign = Align.Center };
                dash.AddCssClass("muted");
                dash.SetText("—");
                row.Append(dash);
            }

            body.Append(row);
        }

        var seeAll = Button.NewWithLabel("See all your Kestrel apps");
        seeAll.AddCssClass("flat");
        seeAll.Halign = Align.Start;
        seeAll.OnClicked += (_, _) => _vm.OpenAccountPageCommand.Execute(null);
        body.Append(seeAll);

        // With an empty LanvabexApps list, the section still appears, holding only the See all
        // button.
        _appsHost.Append(Section("Your Kestrel apps", body));
    }

    // MARK: - Cloud Sync
    private Widget BuildCloudSyncCard()
    {
        var body = CardBody();
        body.Append(MakeSwitchRow("Enable cloud sync",
            _vm.CloudSyncEnabled, v => _vm.CloudSyncEnabled = v));
        // Keeps the value label so RefreshVmState can update the last-sync text without rebuilding
        // the card.
        _lastSyncValue = ValueRowInto(body, "Last sync", _vm.LastSyncLabel);
        body.Append(Muted("Your subscription keeps every Sticki synced across your devices."));
        return body;
    }

    // MARK: - General
    private Widget BuildGeneralCard()
    {
        var body = CardBody();
        body.Append(MakeSwitchRow("Launch Sticki.ly at login",
            _vm.LaunchAtLoginEnabled, v => _vm.LaunchAtLoginEnabled = v));
        return body;
    }

    /// <summary>
    /// Rebuilt from scratch whenever the enable switch flips or a hotkey label changes. The
    /// shortcut rows, reset and clear buttons exist only while Auto Sticki is enabled, and the
    /// explanatory note is always last.
    /// </summary>
    private void RebuildAutoStickiSection()
    {
        ClearChildren(_autoStickiHost);

        var body = CardBody();
        body.Append(MakeSwitchRow("Enable Auto Sticki",
            _vm.AutoStickiEnabled, v =>
            {
                _vm.AutoStickiEnabled = v;
                // Posts the rebuild instead of running it inside the switch's own state-set
                // handler, because the rebuild removes that same switch from the window.
                TalviDex.UiDispatcher.Post(RebuildAutoStickiSection);
            }));
        if (_vm.AutoStickiEnabled)
        {
            // The returned value labels are dropped. Hotkey text changes reach the screen through
            // a full section rebuild rather than through RefreshVmState.
            ValueRowInto(body, "Copy to Auto Sticki",
                _vm.AutoStickiCopyHotKeyLabel);
            ValueRowInto(body, "Paste from Auto Sticki",
                _vm.AutoStickiPasteHotKeyLabel);
            ValueRowInto(body, "Open Auto Sticki",
                _vm.AutoStickiOpenHotKeyLabel);
            body.Append(Muted("Shortcuts work on X11 sessions. On Wayland, open Auto Sticki from the tray or the main window instead."));

            var resetButton = Button.NewWithLabel("Reset shortcuts to defaults");
            resetButton.AddCssClass("flat");
            resetButton.Halign = Align.Start;
            resetButton.OnClicked += (_, _) => _vm.ResetAutoStickiHotKeys();
            body.Append(resetButton);

            var clearButton = Button.NewWithLabel("Clear Auto Sticki history");
            clearButton.AddCssClass("destructive-action");
            clearButton.Halign = Align.Start;
            // Fire-and-forget; the returned task is discarded and any outcome is left to the view
            // model.
            clearButton.OnClicked += (_, _) => _ = _vm.ClearAutoStickiHistoryAsync();
            body.Append(clearButton);
        }

        body.Append(Muted("Auto Sticki copies whatever you capture with the Auto Sticki shortcut to your Kestrel Account so it's available on your other devices. Your normal copy and paste are never touched or read. Captured items are kept to your most recent items, and you can clear them anytime."));
        _autoStickiHost.Append(Section("Auto Sticki", body));
    }

    // MARK: - Privacy & Support
    private Widget BuildPrivacyCard()
    {
        var body = CardBody();
        body.Append(MakeSwitchRow("Share anonymous usage analytics",
            !_vm.AnalyticsOptOut, v => _vm.AnalyticsOptOut = !v));
        body.Append(Muted("Analytics covers product events like onboarding, paywall views, purchase syncs, and update installs. Sticki contents and attachment contents are never sent."));

        var supportButton = Button.NewWithLabel("Contact support");
        supportButton.Halign = Align.Start;
        supportButton.OnClicked += (_, _) => _vm.OpenSupportCommand.Execute(null);
        body.Append(supportButton);

        var refundButton = Button.NewWithLabel("Refund policy");
        refundButton.Halign = Align.Start;
        refundButton.OnClicked += (_, _) => _vm.OpenRefundCommand.Execute(null);
        body.Append(refundButton);

        // Version is set once at build time and never refreshed.
        ValueRowInto(body, "Version", _vm.VersionLabel);
        return body;
    }

    // MARK: - Updates
    private Widget BuildUpdatesCard()
    {
        var body = CardBody();

        var checkButton = Button.NewWithLabel("Check for Updates…");
        checkButton.Halign = Align.Start;
        checkButton.OnClicked += (_, _) => _vm.CheckForUpdatesCommand.Execute(null);
        body.Append(checkButton);
        // The shared update label sits under the button, and RefreshVmState hides it whenever
        // UpdateMessage is null or empty.
        body.Append(_updateLabel);

        body.Append(MakeSwitchRow("Install beta updates",
            _vm.BetaUpdatesEnabled, v => _vm.BetaUpdatesEnabled = v));
        body.Append(Muted("Early access builds may be less stable."));
        return body;
    }

    // MARK: - Help & Diagnostics
    private Widget BuildDiagnosticsCard()
    {
        var body = CardBody();
        // The error-report host is added empty and filled right away, so later rebuilds of that
        // row keep its place above the explanatory text.
        body.Append(_errorReportsHost);
        RebuildErrorReportsRow();
        body.Append(Muted("When something goes wrong, a brief technical summary is sent automatically to help us fix it faster. It includes only error types, app version, and OS version — never the contents of your stickis, your account details, or any personal information."));
        body.Append(LinkButton("Learn what's included in these reports",
            () => _vm.OpenErrorReportsInfoCommand.Execute(null)));
        body.Append(_diagButtonHost);

        body.Append(MakeSwitchRow("Send anonymous diagnostic reports when something goes wrong",
            _vm.DiagnosticsEnabled, v => _vm.DiagnosticsEnabled = v));
        body.Append(Muted(_vm.DiagnosticsHelperText));
        body.Append(MakeSwitchRow("Verbose diagnostics",
            _vm.VerboseDiagnosticsEnabled, v => _vm.VerboseDiagnosticsEnabled = v));
        body.Append(Muted("Captures additional detail for up to 24 hours. Disable once you've sent your report. Turns off automatically."));
        return body;
    }

    /// <summary>
    /// Shows a single switch while the view model has a usable consent answer. Otherwise it shows
    /// two plain buttons asking again. Either way the choice object handles the change
    /// asynchronously, and the row is rebuilt on an ErrorReports property change.
    /// </summary>
    private void RebuildErrorReportsRow()
    {
        ClearChildren(_errorReportsHost);
        var choice = _vm.ErrorReports;
        if (!choice.MustAskAgain)
        {
            _errorReportsHost.Append(MakeSwitchRow(
                "Send anonymous error reports automatically", choice.Enabled,
                v => _ = choice.ToggleAsync(v)));
            return;
        }

        // Corrupted consent record: show the two explicit, equally-weighted answers.
        var column = TalviDex.GtkUi.Box(Orientation.Vertical, 8);
        var prompt = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        prompt.SetText("We couldn't read your earlier choice, so no error reports are being sent. Choose again:");
        column.Append(prompt);

        var row = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        var yes = Button.NewWithLabel("Send error reports");
        yes.OnClicked += (_, _) => _ = choice.AnswerAsync(true);
        row.Append(yes);
        var no = Button.NewWithLabel("Don't send");
        no.OnClicked += (_, _) => _ = choice.AnswerAsync(false);
        row.Append(no);
        column.Append(row);

        _errorReportsHost.Append(column);
    }

    /// <summary>
    /// Rebuilt together with the account section whenever auth or Pro changes. When the view model
    /// hides the button, a muted sign-in hint takes its place, and _sendDiagnosticButton stays null
    /// so RefreshVmState skips it.
    /// </summary>
    private void RebuildDiagnosticButtonRow()
    {
        ClearChildren(_diagButtonHost);
        _sendDiagnosticButton = null;

        if (_vm.DiagnosticButtonVisible)
        {
            var button = Button.NewWithLabel(_vm.SendDiagnosticLabel);
            button.Halign = Align.Start;
            button.Sensitive = _vm.CanSendDiagnostic;
            button.OnClicked += (_, _) =>
            {
                // Rechecks CanExecute on click, since Sensitive is only refreshed by
                // RefreshVmState.
                if (_vm.SendDiagnosticCommand.CanExecute(null))
                {
                    _vm.SendDiagnosticCommand.Execute(null);
                }
            };
            _sendDiagnosticButton = button;
            _diagButtonHost.Append(button);
        }
        else
        {
            _diagButtonHost.Append(Muted("Sign in to send a diagnostic report."));
        }
    }

    // MARK: - Legal Footer
    private Widget BuildLegalFooter()
    {
        var footer = TalviDex.GtkUi.Box(Orientation.Horizontal, 6);
        footer.Halign = Align.Center;
        footer.MarginTop = 2;
        footer.Append(FooterLink("Privacy Policy",
            () => _vm.OpenPrivacyCommand.Execute(null)));
        footer.Append(FooterDot());
        footer.Append(FooterLink("Terms of Service",
            () => _vm.OpenTermsCommand.Execute(null)));
        footer.Append(FooterDot());
        footer.Append(FooterLink("Support",
            () => _vm.OpenSupportCommand.Execute(null)));
        return footer;
    }

    private static Widget FooterDot()
    {
        var dot = new Label { Valign = Align.Center };
        dot.AddCssClass("muted");
        dot.SetText("·");
        return dot;
    }

    /// <summary>
    /// Like LinkButton, but it also takes the status style and keeps default alignment, so it sits
    /// centered in the footer row.
    /// </summary>
    private static Button FooterLink(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("status");
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    // MARK: - VM Plumbing
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName is "IsAuthenticated" or "IsPro")
            {
                // Only rebuild when the structural state actually changed.
                if (_vm.IsAuthenticated != _builtAuthenticated || _vm.IsPro != _builtPro)
                {
                    RebuildAccountSection();
                    RebuildAppsSection();
                    RebuildDiagnosticButtonRow();
                }
            }
            else if (e.PropertyName == "LanvabexApps")
            {
                RebuildAppsSection();
            }
            else if (e.PropertyName == "ErrorReports")
            {
                RebuildErrorReportsRow();
            }
            else if (e.PropertyName == "CrossAppEntitlements")
            {
                RebuildAccountSection();
            }
            else if (e.PropertyName is "AutoStickiCopyHotKeyLabel" or "AutoStickiPasteHotKeyLabel" or "AutoStickiOpenHotKeyLabel")
            {
                RebuildAutoStickiSection();
            }

            RefreshVmState();
        });
    }

    /// <summary>
    /// Cheap in-place update of every remembered handle. The null checks matter because the handles
    /// exist only for sections built in the current auth state.
    /// </summary>
    private void RefreshVmState()
    {
        // A null message becomes an empty string for SetText, and the label is hidden whenever the
        // message is null or empty, so no blank gap is left in the footer.
        _statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
        _statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
        _updateLabel.SetText(_vm.UpdateMessage ?? string.Empty);
        _updateLabel.Visible = !string.IsNullOrEmpty(_vm.UpdateMessage);

        _lastSyncValue?.SetText(_vm.LastSyncLabel);
        _subscriptionStatusValue?.SetText(_vm.SubscriptionStatusLabel);
        _accountValue?.SetText(_vm.AccountDisplayValue);

        if (_sendDiagnosticButton is not null)
        {
            _sendDiagnosticButton.SetLabel(_vm.SendDiagnosticLabel);
            _sendDiagnosticButton.Sensitive = _vm.CanSendDiagnostic;
        }

        if (_syncPurchasesButton is not null)
        {
            _syncPurchasesButton.Sensitive = _vm.IsAuthenticated && !_vm.IsSyncingPurchases;
        }
        if (_syncPurchasesSpinner is not null)
        {
            // The spinner is hidden as well as stopped, so the button shows only its text while
            // idle.
            _syncPurchasesSpinner.Visible = _vm.IsSyncingPurchases;
            if (_vm.IsSyncingPurchases)
            {
                _syncPurchasesSpinner.Start();
            }
            else
            {
                _syncPurchasesSpinner.Stop();
            }
        }
    }

    /// <summary>
    /// Converts the view model's outcome into the shared dialog's outcome type, using the short
    /// code on success and the server error on failure. The dialog's retry callback sends again
    /// only if the command can currently execute.
    /// </summary>
    private void ShowDiagnosticResult(DiagnosticReportOutcome outcome)
    {
        var shared = outcome.Succeeded
            ? LanvabexDiagnosticReportOutcome.Success(outcome.ShortCode)
            : LanvabexDiagnosticReportOutcome.Failure(outcome.ServerError);
        LanvabexDiagnosticReportDialog.Present(this, shared, () =>
        {
            if (_vm.SendDiagnosticCommand.CanExecute(null))
            {
                _vm.SendDiagnosticCommand.Execute(null);
            }
        });
    }

    /// <summary>
    /// Reads the next sibling before removing each child, because a removed widget is no longer
    /// linked to its siblings and the walk would end early. An empty box leaves the loop at once.
    /// </summary>
    private static void ClearChildren(Box box)
    {
        for (var child = box.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    private static Label SectionTitle(string text)
    {
        var label = new Label
        {
            Halign = Align.Start,
            Xalign = 0f
        };
        label.AddCssClass("section-title");
        // Titles are upper-cased with invariant culture, so "Cloud Sync" is shown as "CLOUD SYNC"
        // in any locale.
        label.SetText(text.ToUpperInvariant());
        return label;
    }

    private static Label Muted(string text)
    {
        var label = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        label.AddCssClass("muted");
        label.SetText(text);
        return label;
    }

    private static Button LinkButton(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.Halign = Align.Start;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Appends a name and value pair and returns the right-aligned value label, so callers can keep
    /// it and update the text later. Long values are cut with an ellipsis at the end instead of
    /// widening the row.
    /// </summary>
    private static Label ValueRowInto(Box body, string label, string value)
    {
        var row = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        var name = new Label
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0f
        };
        name.SetText(label);
        row.Append(name);

        var valueLbl = new Label
        {
            Halign = Align.End,
            Xalign = 1f,
            Ellipsize = EllipsizeMode.End
        };
        valueLbl.AddCssClass("muted");
        valueLbl.SetText(value);
        row.Append(valueLbl);

        body.Append(row);
        return valueLbl;
    }

    /// <summary>
    /// Builds a label and switch row with the switch set to the initial value. Every state change
    /// is passed to onToggle.
    /// </summary>
    private static Widget MakeSwitchRow(string label, bool initial, Action<bool> onToggle)
    {
        var row = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        var labelWidget = new Label
        {
            Halign = Align.Start,
            Hexpand = true,
            Wrap = true,
            Xalign = 0f
        };
        labelWidget.SetText(label);
        row.Append(labelWidget);

        var sw = new Switch { Valign = Align.Center };
        sw.SetActive(initial);
        sw.OnStateSet += (_, e) =>
        {
            onToggle(e.State);
            // Returning false lets GTK's default handler go on and apply the new state to the
            // switch.
            return false;
        };
        row.Append(sw);
        return row;
    }
}
