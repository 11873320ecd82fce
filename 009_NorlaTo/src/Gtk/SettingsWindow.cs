using Gtk;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Shortcuts;
using NorlaTo.Utilities;
using NorlaTo.Views;
using Constants = NorlaTo.Utilities.Constants;
using ShortcutAction = NorlaTo.Services.Shortcuts.ShortcutAction;

namespace NorlaTo.Gtk;

/// <summary>
/// Settings, one tab per <see cref="SettingsTab"/>: General (capture and cloud), Recording,
/// Hotkeys, Account and About. Every change is written to <see cref="AppSettings"/> and saved at
/// once; changes that other services hold (autostart, shortcuts, the update channel) are handed
/// to them as they are made.
/// </summary>
internal sealed class SettingsWindow : global::Gtk.Window
{
    private readonly NorlaToApp _app;
    private readonly AppSettings _settings;
    private readonly Notebook _tabs;
    private readonly Label _accountLine = Label.New("");
    private readonly Button _signInOut = Button.NewWithLabel("");

    public SettingsWindow(NorlaToApp app, SettingsTab tab)
    {
        _app = app;
        _settings = app.Settings;
        Application = app.GtkApplication;
        Title = "NorlaTo Settings";
        SetDefaultSize(520, 480);
        AddCssClass("norlato-root");

        _tabs = Notebook.New();
        _tabs.AppendPage(General(), Label.New("General"));
        _tabs.AppendPage(Recording(), Label.New("Recording"));
        _tabs.AppendPage(Hotkeys(), Label.New("Hotkeys"));
        _tabs.AppendPage(Account(), Label.New("Account"));
        _tabs.AppendPage(About(), Label.New("About"));
        _tabs.SetCurrentPage((int)tab);
        SetChild(_tabs);

        if (app.Account is { } account)
        {
            System.Action changed = () => TalviDex.UiDispatcher.Post(RefreshAccount);
            account.StateChanged += changed;
            OnDestroy += (_, _) => account.StateChanged -= changed;
        }
        RefreshAccount();
        Services.Analytics.Track("settings_viewed", new Dictionary<string, object?> { ["tab"] = tab.ToString().ToLowerInvariant() });
    }

    public SettingsTab CurrentTab => (SettingsTab)_tabs.GetCurrentPage();

    private Box General()
    {
        var page = Page();
        page.Append(Heading("Screenshots"));
        page.Append(FolderRow("Save to", () => _settings.SavePath, v => _settings.SavePath = StoragePath.NormalizeUserSaveDirectoryOrDefault(v)));
        page.Append(Toggle("Play a sound", _settings.PlaySound, v => _settings.PlaySound = v));
        page.Append(Toggle("Show a preview after each capture", _settings.ShowPreview, v => _settings.ShowPreview = v));
        page.Append(Toggle("Open the markup editor after each capture", _settings.ShowMarkupEditorAfterCapture, v => _settings.ShowMarkupEditorAfterCapture = v));
        page.Append(Toggle("Ask for a file name", _settings.PromptForFileName, v => _settings.PromptForFileName = v));
        page.Append(Toggle("Include the pointer", _settings.ScreenshotShowCursor, v => _settings.ScreenshotShowCursor = v));
        page.Append(Toggle("Start NorlaTo when I log in", _settings.LaunchAtStartup, v =>
        {
            _settings.LaunchAtStartup = v;
            _app.Autostart?.SetEnabled(v);
        }));

        page.Append(Heading("Cloud"));
        page.Append(Toggle("Sync captures to my cloud library", _settings.CloudSyncEnabled, v =>
        {
            _settings.CloudSyncEnabled = v;
            _settings.CloudSyncEnabledExplicitlySet = true;
            Services.Analytics.Track(v ? "sync_enabled" : "sync_disabled");
            if (v) _app.SyncOutbox?.RequestSweep(trigger: "settings");
        }));
        page.Append(Toggle("Send captures to my phone's clipboard", _settings.SendCapturesToPhone, v => _settings.SendCapturesToPhone = v));
        page.Append(Toggle("Receive images copied on my phone", _settings.ReceiveImagesFromPhone, v => _settings.ReceiveImagesFromPhone = v));
        page.Append(Toggle("When a shot is deleted on the web, move this computer's copy to the Trash",
            _settings.DeleteLocalOnCloudDelete, v =>
            {
                _settings.DeleteLocalOnCloudDelete = v;
                // Arming again starts a new epoch: a page read under the old one is dropped.
                if (v) _settings.DeleteLocalEpoch++;
            }));
        return page;
    }

    private Box Recording()
    {
        var page = Page();
        page.Append(Heading("Recordings"));
        page.Append(FolderRow("Save to", () => _settings.RecordingSavePath, v => _settings.RecordingSavePath = v));
        page.Append(Toggle("Record the microphone", _settings.RecordMicrophone, v => _settings.RecordMicrophone = v));
        return page;
    }

    private Box Hotkeys()
    {
        var page = Page();
        page.Append(Heading("Keyboard shortcuts"));
        page.Append(HotkeyRow(ShortcutAction.CaptureBar, () => _settings.HotkeyMain, v => _settings.HotkeyMain = v));
        page.Append(HotkeyRow(ShortcutAction.CopyText, () => _settings.HotkeyCaptureText, v => _settings.HotkeyCaptureText = v));
        page.Append(HotkeyRow(ShortcutAction.RecordRegion, () => _settings.HotkeyRecordRegion, v => _settings.HotkeyRecordRegion = v));
        page.Append(HotkeyRow(ShortcutAction.RecordFullscreen, () => _settings.HotkeyRecordFullscreen, v => _settings.HotkeyRecordFullscreen = v));
        var hint = Label.New("Or bind this command in your desktop's keyboard settings: " +
                             (_app.Hotkeys ?? new HotkeyService()).SuggestedCaptureCommand);
        hint.Wrap = true;
        hint.Selectable = true;
        hint.Xalign = 0;
        hint.AddCssClass("muted");
        page.Append(hint);
        return page;
    }

    private Box Account()
    {
        var page = Page();
        page.Append(Heading("Account"));
        _accountLine.Xalign = 0;
        _accountLine.Wrap = true;
        page.Append(_accountLine);
        _signInOut.Halign = Align.Start;
        _signInOut.OnClicked += async (_, _) =>
        {
            if (_app.Account is { IsSignedIn: true } account)
            {
                _signInOut.SetSensitive(false);
                try { await account.SignOutAsync(); }
                catch (Exception ex) { Log.Warn($"Sign-out failed: {ex.Message}", "account"); }
                _signInOut.SetSensitive(true);
                RefreshAccount();
            }
            else
            {
                Close();
                _app.ShowFlow();
            }
        };
        page.Append(_signInOut);

        var manage = Button.NewWithLabel("Manage subscription");
        manage.Halign = Align.Start;
        manage.AddCssClass("link");
        manage.OnClicked += async (_, _) =>
        {
            var url = _app.Account is { IsSignedIn: true } account ? await account.SubscriptionPortalUrlAsync() : null;
            if (url is not null) FileService.OpenInDefaultApp(url);
            else _app.NotifyInfo("Subscription", "Sign in to manage your subscription.");
        };
        page.Append(manage);

        page.Append(Heading("Privacy"));
        page.Append(Toggle("Share anonymous usage statistics", !_settings.AnalyticsOptOut, v =>
        {
            _settings.AnalyticsOptOut = !v;
            Services.Analytics.SetOptedOut(!v);
        }));
        page.Append(Toggle("Send diagnostics when something goes wrong", _settings.DiagnosticsEnabled, v => _settings.DiagnosticsEnabled = v));
        return page;
    }

    private Box About()
    {
        var page = Page();
        page.Append(Heading(Constants.AppName));
        var version = Label.New($"Version {Constants.Version}");
        version.Xalign = 0;
        page.Append(version);
        var check = Button.NewWithLabel("Check for updates…");
        check.Halign = Align.Start;
        check.OnClicked += (_, _) => _ = _app.CheckForUpdatesAsync();
        page.Append(check);
        page.Append(Toggle("Get beta versions", _settings.BetaUpdatesEnabled, v =>
        {
            _settings.BetaUpdatesEnabled = v;
            _settings.BetaUpdatesDecided = true;
            _settings.Save();
            _app.RecreateUpdateProvider();
        }));
        foreach (var (text, url) in new[] { ("Privacy", Constants.PrivacyUrl), ("Terms", Constants.TermsUrl), ("Support", Constants.SupportUrl) })
        {
            var link = Button.NewWithLabel(text);
            link.Halign = Align.Start;
            link.AddCssClass("link");
            link.OnClicked += (_, _) => FileService.OpenInDefaultApp(url);
            page.Append(link);
        }
        return page;
    }

    private void RefreshAccount()
    {
        var account = _app.Account;
        var signedIn = account?.IsSignedIn == true;
        _accountLine.SetText(signedIn
            ? $"Signed in as {account!.Email ?? "your account"}{(account.HasActivePro ? " · Pro" : "")}"
            : "Not signed in.");
        _signInOut.SetLabel(signedIn ? "Sign out" : "Sign in…");
    }

    private Box HotkeyRow(ShortcutAction action, Func<string> get, Action<string> set)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var label = Label.New(action.Title);
        label.Hexpand = true;
        label.Xalign = 0;
        row.Append(label);
        var entry = Entry.New();
        entry.SetText(get());
        var problem = Label.New("");
        problem.AddCssClass("muted");
        entry.OnActivate += (_, _) =>
        {
            var text = entry.GetText().Trim();
            if (!HotkeyCombo.TryParse(text, out var combo, out var why))
            {
                problem.SetText(why.ToString());
                return;
            }
            problem.SetText("");
            set(combo.Display);
            _settings.Save();
            _app.Shortcuts?.ComboChanged();
        };
        row.Append(entry);
        row.Append(problem);
        return row;
    }

    private Box FolderRow(string title, Func<string> get, Action<string> set)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var label = Label.New(title);
        label.Xalign = 0;
        row.Append(label);
        var entry = Entry.New();
        entry.Hexpand = true;
        entry.SetText(get());
        entry.OnActivate += (_, _) =>
        {
            set(entry.GetText().Trim());
            _settings.Save();
            entry.SetText(get());
        };
        row.Append(entry);
        var open = Button.NewWithLabel("Open");
        open.OnClicked += (_, _) => FileService.OpenInDefaultApp(get());
        row.Append(open);
        return row;
    }

    private CheckButton Toggle(string label, bool value, Action<bool> set)
    {
        var check = CheckButton.NewWithLabel(label);
        check.Active = value;
        check.OnToggled += (_, _) =>
        {
            set(check.Active);
            _settings.Save();
        };
        return check;
    }

    private static Box Page()
    {
        var page = Box.New(Orientation.Vertical, 8);
        page.MarginStart = page.MarginEnd = 16;
        page.MarginTop = page.MarginBottom = 16;
        return page;
    }

    private static Label Heading(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("h2");
        label.Xalign = 0;
        return label;
    }
}
