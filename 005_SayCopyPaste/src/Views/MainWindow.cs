/*
 * Builds and drives the GTK settings window: a header with a status spinner and a Dictation
 * popover, a trial chip, and a notebook of General, Vocabulary, History, Account and About tabs.
 * The constructor builds every widget first, handing readonly label and button fields to the
 * builders as out parameters, then subscribes to the main view model, a window-owned
 * SettingsViewModel, the vocabulary store, the microphone test and subscription changes, and
 * finally pushes the current state into the widgets. Change handlers post their widget updates
 * through UiDispatcher and read current values from the view models, using property names only to
 * pick what to refresh. Two UiTimers run alongside: one refreshes the trial chip every minute, the
 * other polls the microphone test only while a test is running. DetachViewModels removes the
 * view-model, store and timer handlers, detaches both view models and disposes the timers and the
 * history view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using GObject;
using Gtk;
using SayCopyPaste.Core;
using SayCopyPaste.Gtk;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;
using SayCopyPaste.ViewModels;
using SayCopyPaste.Views;

namespace SayCopyPaste.Views;

/// <summary>
/// Owns two view models: the main one is passed in, while the diagnostics one is created and
/// detached here, so its lifetime follows this window.
/// </summary>
internal sealed class MainWindow : ApplicationWindow
{
    private readonly MainWindowViewModel _vm;
    /// <summary>
    /// Window-owned view model that feeds the About pane's diagnostics and error-telemetry
    /// controls; it is detached in DetachViewModels, not by whoever created the window.
    /// </summary>
    private readonly SettingsViewModel _diagVm = new();
    /// <summary>
    /// Assigned in BuildAboutPane from the out parameter of GtkUi.SwitchRow, so it is set before
    /// SyncDiagFromVm first runs at the end of the constructor.
    /// </summary>
    private Switch _errorTelemetrySwitch = null!;
    private Box _errorTelemetryChoice = null!;
    /// <summary>
    /// Shared VocabularyStore instance; its Changed event is subscribed in the constructor and
    /// removed again in DetachViewModels.
    /// </summary>
    private readonly VocabularyStore _vocab = VocabularyStore.Instance;

    /// <summary>
    /// Created in the constructor before the History tab is built, because BuildHistoryPane appends
    /// its Root widget.
    /// </summary>
    private readonly HistoryView _historyView;

    // Header status
    private readonly Label _statusLabel;
    /// <summary>
    /// Started only while the view-model status is exactly one of the two busy strings checked in
    /// SyncStatus.
    /// </summary>
    private readonly Spinner _statusSpinner;
    private readonly Label _accountStatus;
    private readonly Label _restoreStatus;

    // Diagnostics
    private readonly Button _sendDiagnosticButton;
    private readonly Label _diagSignedOutHint;
    /// <summary>
    /// Set in BuildAboutPane; OnVmPropertyChanged relabels it when UpdateActionLabel changes.
    /// </summary>
    private Button _updateButton = null!;

    // Account buttons (refreshed)
    private Button _accountSignInButton = null!;
    /// <summary>
    /// The four account buttons are created in BuildAccountPane; their visibility is refreshed by
    /// SyncAccountButtons, and the manage button also by SyncAccountCards.
    /// </summary>
    private Button _accountUpgradeButton = null!;
    private Button _accountSignOutButton = null!;
    private Button _accountManageButton = null!;

    // Account pane: registered-app vs portfolio cards.
    private Widget? _crossAppCard;
    private Label? _crossAppHeadline;
    private Widget? _portfolioCard;
    private Label? _portfolioSignedIn;
    private Label? _portfolioCrossLine;
    private Label? _trialLabel;

    // General pane — microphone test (ticks while the user checks the level bar + verdict).
    private Button? _micTestButton;
    /// <summary>
    /// Level bar range is fixed to 0–1 in BuildMicrophoneTest, which is why SyncMicrophoneTest
    /// clamps the test level before setting it.
    /// </summary>
    private LevelBar? _micLevelBar;
    private Label? _micVerdict;
    /// <summary>
    /// Interval comes from MicrophoneTestModel.RefreshInterval; each tick asks the view model to
    /// poll the running test.
    /// </summary>
    private readonly UiTimer _micTestTimer;
    /// <summary>
    /// True only between the timer's Start in SyncMicrophoneTest and StopMicTestTimer, so starting
    /// and stopping happen at most once per run.
    /// </summary>
    private bool _micTestTicking;

    // Vocabulary pane
    private Entry? _vocabMisheard;
    private Entry? _vocabCorrect;
    private Box? _vocabListBox;
    private Label? _vocabHeader;
    private Label? _vocabEmpty;

    // Shared trial-ending banner.
    private readonly LanvabexTrialChip _trialChip;
    /// <summary>
    /// One-minute timer that keeps the trial chip's remaining time current.
    /// </summary>
    private readonly UiTimer _chipTimer;
    /// <summary>
    /// The same delegate instance is kept so StopChipTimer can unsubscribe it from
    /// SubscriptionService.Changed; a fresh lambda would not match.
    /// </summary>
    private readonly Action _chipAccessChanged;
    /// <summary>
    /// Set once StopChipTimer has run, so refreshes posted earlier and executed later become
    /// no-ops.
    /// </summary>
    private bool _chipStopped;

    // Header Dictation menu — a popover whose contents are refreshed each time it opens.
    private Popover? _dictationPopover;
    private Label? _popStatusLabel;
    private Box? _popDynamicBox;
    private Button? _popCheckUpdatesButton;
    /// <summary>
    /// Keeps the create-popup callback in a field alongside the popover it refreshes.
    /// </summary>
    private MenuButtonCreatePopupFunc? _createDictationPopup;

    public MainWindow(Application app, MainWindowViewModel vm)
    {
        _vm = vm;
        Application = app;
        Title = "SayCopyPaste";
        SetDefaultSize(520, 640);
        ApplyAppCss();
        AddCssClass("lanvabex-root");

        // The mic-test timer is created here but started only by SyncMicrophoneTest once a test
        // reports it is running.
        _micTestTimer = new UiTimer { Interval = Core.MicrophoneTestModel.RefreshInterval };
        _micTestTimer.Tick += OnMicTestTick;

        var root = Box.New(Orientation.Vertical, 0);

        // The header, account and About builders take readonly fields as out parameters because
        // readonly fields may only be assigned inside the constructor.
        root.Append(BuildHeader(out _statusLabel, out _statusSpinner));

        // Chip starts hidden; RefreshTrialChip at the end of the constructor decides whether it
        // shows.
        _trialChip = new LanvabexTrialChip(OfferTheme.For("saycopypaste"))
        {
            Halign = Align.Start,
            MarginStart = 20,
            MarginEnd = 20,
            MarginBottom = 8
        };
        // Clicking "see offers" on the chip is forwarded to the view model; this window does not
        // open offers itself.
        _trialChip.SeeOffersRequested += (_, _) => _vm.ShowOffersFromChip();
        _trialChip.Visible = false;
        root.Append(_trialChip);

        var notebook = new Notebook
        {
            Hexpand = true,
            Vexpand = true
        };

        // Must exist before BuildHistoryPane runs below, which appends _historyView.Root.
        _historyView = new HistoryView(_vm.Clipboard);

        // Page order matters: the General pane must stay first, because the page-switch handler
        // treats page 0 as the only tab where the mic test may keep running.
        notebook.AppendPage(BuildGeneralPane(), TabHeader("preferences-system-symbolic", "General"));
        notebook.AppendPage(BuildVocabularyPane(), TabHeader("accessories-dictionary-symbolic", "Vocabulary"));
        notebook.AppendPage(BuildHistoryPane(), TabHeader("document-open-recent-symbolic", "History"));
        notebook.AppendPage(BuildAccountPane(out _accountStatus, out _restoreStatus),
            TabHeader("avatar-default-symbolic", "Account"));
        notebook.AppendPage(BuildAboutPane(out _sendDiagnosticButton, out _diagSignedOutHint),
            TabHeader("help-about-symbolic", "About"));

        // Leaving the General tab (or closing the window) must stop the mic test, which holds the
        // microphone open.
        notebook.OnSwitchPage += (_, args) =>
        {
            // Any tab other than General (index 0) stops the microphone test; returning to General
            // does not restart it.
            if (args.PageNum != 0)
            {
                _vm.StopMicrophoneTest();
            }
        };

        root.Append(notebook);

        Child = root;

        // Subscriptions are added only after every widget exists, so a handler that fires straight
        // away never finds an unbuilt field.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _diagVm.PropertyChanged += OnDiagPropertyChanged;
        _diagVm.DiagnosticResultReady += OnDiagnosticResultReady;
        _vocab.Changed += OnVocabChanged;
        _vm.MicrophoneTestChanged += OnMicrophoneTestChanged;

        _chipTimer = new UiTimer { Interval = TimeSpan.FromMinutes(1) };
        _chipTimer.Tick += RefreshTrialChip;
        _chipTimer.Start();
        // Subscription changes do not refresh inline; they post to UiDispatcher, and the
        // _chipStopped check drops a refresh that runs after StopChipTimer.
        _chipAccessChanged = () => UiDispatcher.Post(() =>
        {
            if (!_chipStopped)
            {
                RefreshTrialChip();
            }
        });
        SubscriptionService.Instance.Changed += _chipAccessChanged;
        // On destroy the chip timer and its subscription are released and the mic test is stopped;
        // unmapping, for example hiding the window, only stops the mic test and its polling.
        OnDestroy += (_, _) => { StopChipTimer(); StopMicTestTimer(); _vm.StopMicrophoneTest(); };
        OnUnmap += (_, _) => { StopMicTestTimer(); _vm.StopMicrophoneTest(); };

        // Initial push of view-model state into the widgets, since no property-change event has
        // fired yet.
        SyncFromVm();
        SyncDiagFromVm();
        RefreshTrialChip();
    }

    /// <summary>
    /// Marks the chip as stopped first so queued refreshes bail out, then unsubscribes, stops and
    /// disposes the chip timer. Both DetachViewModels and the destroy handler call it.
    /// </summary>
    private void StopChipTimer()
    {
        _chipStopped = true;
        SubscriptionService.Instance.Changed -= _chipAccessChanged;
        _chipTimer.Tick -= RefreshTrialChip;
        _chipTimer.Stop();
        _chipTimer.Dispose();
    }

    /// <summary>
    /// Returns at once if polling is not running, so it can be called freely from destroy, unmap,
    /// detach and SyncMicrophoneTest.
    /// </summary>
    private void StopMicTestTimer()
    {
        if (!_micTestTicking) return;
        _micTestTicking = false;
        _micTestTimer.Stop();
    }

    /// <summary>
    /// Shows the chip only while access is TrialActive, hiding it in every other state. Its offer
    /// screens are replaced only when none are set or the Source differs, so an unchanged source
    /// keeps the existing Screens object; the remaining time is then recomputed from the current
    /// UTC time.
    /// </summary>
    private void RefreshTrialChip()
    {
        var state = CentralAuthService.Instance.Access;
        var show = state.Kind == AccessStateKind.TrialActive;
        _trialChip.Visible = show;
        if (!show) return;
        var desired = CentralAuthService.Instance.OfferScreensNow();
        var shown = _trialChip.Screens;
        if (shown == null || shown.Source != desired.Source)
        {
            _trialChip.Screens = desired;
        }
        // Remaining is computed from UtcNow on each call, so the one-minute timer is what makes
        // the countdown advance.
        _trialChip.UpdateRemaining(state.Remaining(DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Removes every handler the constructor added on the view models, the store and the timers,
    /// stops and disposes both timers, detaches both view models and disposes the history view.
    /// </summary>
    public void DetachViewModels()
    {
        // Stops the chip timer before disposing the mic timer and detaching the view models.
        StopChipTimer();
        StopMicTestTimer();
        // The tick handler is removed before the timer is disposed so no late tick reaches a
        // detached view model.
        _micTestTimer.Tick -= OnMicTestTick;
        _micTestTimer.Dispose();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _diagVm.PropertyChanged -= OnDiagPropertyChanged;
        _diagVm.DiagnosticResultReady -= OnDiagnosticResultReady;
        _vocab.Changed -= OnVocabChanged;
        _vm.MicrophoneTestChanged -= OnMicrophoneTestChanged;
        _vm.Detach();
        _diagVm.Detach();
        _historyView.Dispose();
    }

    // MARK: - Chrome

    private Widget BuildHeader(out Label statusLabel, out Spinner spinner)
    {
        var row = Box.New(Orientation.Horizontal, 14);
        row.MarginStart = 20;
        row.MarginEnd = 20;
        row.MarginTop = 18;
        row.MarginBottom = 10;

        // LoadAppIcon may return null; the header is then built without an image.
        var icon = SayCopyPasteUi.LoadAppIcon();
        if (icon != null)
        {
            var image = Image.NewFromPaintable(icon);
            image.SetPixelSize(48);
            image.Valign = Align.Center;
            row.Append(image);
        }

        var titles = Box.New(Orientation.Vertical, 2);
        titles.Valign = Align.Center;
        titles.Hexpand = true;
        var title = Label.New("SayCopyPaste");
        title.AddCssClass("h1");
        title.Halign = Align.Start;
        titles.Append(title);
        var tagline = Label.New(_vm.Tagline);
        tagline.AddCssClass("muted");
        tagline.Halign = Align.Start;
        titles.Append(tagline);
        row.Append(titles);

        var status = Box.New(Orientation.Horizontal, 6);
        status.Valign = Align.Center;

        spinner = new Spinner { WidthRequest = 16, HeightRequest = 16 };
        // Initial status text only; later changes arrive through OnVmPropertyChanged and
        // SyncStatus.
        statusLabel = Label.New(_vm.Status);
        statusLabel.AddCssClass("status");
        statusLabel.AddCssClass("muted");

        status.Append(spinner);
        status.Append(statusLabel);
        row.Append(status);
        row.Append(BuildDictationMenuButton());
        return row;
    }

    // The header's Dictation button — a Gtk.Popover whose status line, chain, and recent
    // transcription are refreshed by a CreatePopupFunc when it opens.
    private MenuButton BuildDictationMenuButton()
    {
        var button = MenuButton.New();
        button.SetLabel("Dictation");
        button.SetAlwaysShowArrow(true);
        button.Valign = Align.Center;

        var popover = Popover.New();
        popover.SetPosition(PositionType.Bottom);
        _dictationPopover = popover;

        var content = Box.New(Orientation.Vertical, 8);
        content.WidthRequest = 340;
        content.MarginStart = 12;
        content.MarginEnd = 12;
        content.MarginTop = 12;
        content.MarginBottom = 12;

        var header = Box.New(Orientation.Horizontal, 8);
        var icon = SayCopyPasteUi.LoadAppIcon();
        if (icon != null)
        {
            var image = Image.NewFromPaintable(icon);
            image.SetPixelSize(22);
            image.Valign = Align.Center;
            header.Append(image);
        }
        var titles = Box.New(Orientation.Vertical, 0);
        titles.Valign = Align.Center;
        var title = Label.New("SayCopyPaste");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        title.Xalign = 0;
        titles.Append(title);
        // The hotkey named here is read when the popover is built and is not part of the per-open
        // refresh.
        var subtitle = Label.New($"Hold {_vm.SelectedHotkey.DisplayName()} or tap to dictate · paste with Ctrl+V");
        subtitle.AddCssClass("muted");
        subtitle.Halign = Align.Start;
        subtitle.Xalign = 0;
        subtitle.Wrap = true;
        titles.Append(subtitle);
        header.Append(titles);
        content.Append(header);

        content.Append(Separator.New(Orientation.Horizontal));

        _popStatusLabel = Label.New(PopoverStatusText());
        _popStatusLabel.AddCssClass("muted");
        _popStatusLabel.Halign = Align.Start;
        _popStatusLabel.Xalign = 0;
        _popStatusLabel.Wrap = true;
        content.Append(_popStatusLabel);

        content.Append(Separator.New(Orientation.Horizontal));

        _popDynamicBox = Box.New(Orientation.Vertical, 6);
        // The dynamic section grows to its natural height up to 360 pixels, then scrolls
        // vertically; it never scrolls horizontally.
        var scroll = ScrolledWindow.New();
        scroll.SetChild(_popDynamicBox);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetMaxContentHeight(360);
        scroll.SetHasFrame(false);
        content.Append(scroll);
        // First fill of the dynamic section; RefreshDictationPopover clears and rebuilds it on
        // each open.
        BuildDynamicChainSection(_popDynamicBox);

        content.Append(Separator.New(Orientation.Horizontal));

        var menu = Box.New(Orientation.Vertical, 2);
        // Each menu action pops the popover down before acting; "Settings…" simply presents this
        // window.
        menu.Append(MenuAction("Settings…", () => { _dictationPopover?.Popdown(); Present(); }));
        _popCheckUpdatesButton = MenuAction("Check for Updates…", () => { _dictationPopover?.Popdown(); _vm.CheckForUpdatesAsync(); });
        // Sensitivity is set now and re-read from CanCheckForUpdates each time the popover opens.
        _popCheckUpdatesButton.SetSensitive(_vm.CanCheckForUpdates);
        menu.Append(_popCheckUpdatesButton);
        menu.Append(MenuAction("Quit SayCopyPaste", () => { _dictationPopover?.Popdown(); _vm.Quit(); }));
        content.Append(menu);

        popover.SetChild(content);
        button.SetPopover(popover);

        // Refresh the popover's contents each time it opens.
        _createDictationPopup = _ => RefreshDictationPopover();
        button.SetCreatePopupFunc(_createDictationPopup);
        return button;
    }

    /// <summary>
    /// Refreshes the status text, rebuilds the chain section from scratch and re-reads whether
    /// update checks are allowed. Chain actions call it too, so the popover reflects their effect
    /// without closing.
    /// </summary>
    private void RefreshDictationPopover()
    {
        _popStatusLabel?.SetText(PopoverStatusText());
        if (_popDynamicBox != null)
        {
            // The box is emptied before rebuilding; without this every refresh would append
            // another copy of the section.
            ClearBox(_popDynamicBox);
            BuildDynamicChainSection(_popDynamicBox);
        }
        _popCheckUpdatesButton?.SetSensitive(_vm.CanCheckForUpdates);
    }

    /// <summary>
    /// Maps the orchestrator state to popover text, choosing the appending wording when the current
    /// capture appends. Failed shows LastError or a generic fallback; every other state falls to
    /// the idle hint.
    /// </summary>
    private string PopoverStatusText()
    {
        var o = _vm.Orchestrator;
        var appending = o.IsAppendingCurrent;
        return o.State switch
        {
            OrchestratorState.Recording => appending ? "Listening (appending)…" : "Listening…",
            OrchestratorState.Transcribing => appending ? "Appending to clipboard…" : "Copying to clipboard…",
            OrchestratorState.Completed => appending ? "Appended to clipboard" : "Copied to clipboard",
            OrchestratorState.Failed => o.LastError ?? "Something went wrong",
            _ => "Idle — hold or tap to record (Ctrl to append)"
        };
    }

    /// <summary>
    /// Picks one of three top sections: the active chain when it has more than one part, otherwise
    /// the most recent visible history item, otherwise an empty-state hint. Recent saved chains are
    /// listed after it in every case.
    /// </summary>
    private void BuildDynamicChainSection(Box target)
    {
        var o = _vm.Orchestrator;
        var chainCount = o.CurrentChainCount;
        // A chain of exactly one part is not listed here; it falls through to the
        // last-transcription branch.
        if (chainCount > 1)
        {
            target.Append(CaptionLabel($"Active chain ({chainCount} parts)"));
            var actions = Box.New(Orientation.Horizontal, 10);
            actions.Append(LinkAction("Copy", () => { o.CopyCurrentChain(); RefreshDictationPopover(); }));
            actions.Append(LinkAction("Clear", () => { o.ClearCurrentChain(); RefreshDictationPopover(); }));
            var hint = Label.New("Ctrl+V to paste");
            hint.AddCssClass("muted");
            hint.Halign = Align.End;
            hint.Hexpand = true;
            actions.Append(hint);
            target.Append(actions);

            // Iterates a snapshot, so removing a segment during the loop cannot disturb it; the
            // remove handler rebuilds the whole section afterwards.
            foreach (var segment in o.CurrentChainSnapshot())
            {
                // The segment id is copied into a local so each Remove button removes its own
                // segment.
                var id = segment.Id;
                var rowBox = Box.New(Orientation.Horizontal, 8);
                // "+" marks a segment appended onto the chain, "•" one that was not.
                var glyph = Label.New(segment.IsAppended ? "+" : "•");
                glyph.AddCssClass("muted");
                glyph.Valign = Align.Start;
                rowBox.Append(glyph);
                var preview = Label.New(Preview(segment.Text));
                preview.Xalign = 0;
                preview.Hexpand = true;
                preview.Wrap = true;
                preview.Halign = Align.Start;
                rowBox.Append(preview);
                var remove = LinkAction("Remove", () => { o.RemoveSegment(id); RefreshDictationPopover(); });
                remove.Valign = Align.Start;
                rowBox.Append(remove);
                target.Append(rowBox);
            }
        }
        else if (TranscriptHistory.Instance.VisibleItems().FirstOrDefault() is { } last)
        {
            target.Append(CaptionLabel("Last transcription"));
            var preview = Label.New(Preview(last.Text));
            preview.Xalign = 0;
            preview.Wrap = true;
            preview.Halign = Align.Start;
            target.Append(preview);
            // The text is copied before the closure so "Copy again" writes exactly what was
            // previewed.
            var lastText = last.Text;
            target.Append(LinkAction($"Copy again · {Relative(last.CreatedAt)}", () =>
            {
                // The clipboard write is started but not awaited, and the popover closes
                // immediately.
                _ = _vm.Clipboard.WriteAsync(lastText);
                _dictationPopover?.Popdown();
            }));
        }
        else
        {
            var empty = Label.New("No transcriptions yet — hold or tap your trigger to record.");
            empty.AddCssClass("muted");
            empty.Wrap = true;
            empty.Xalign = 0;
            empty.Halign = Align.Start;
            target.Append(empty);
        }

        // Saved chains are listed even when the active chain or last-transcription branch above is
        // shown.
        var saved = o.SavedChainsSnapshot();
        if (saved.Count > 0)
        {
            target.Append(Separator.New(Orientation.Horizontal));
            target.Append(CaptionLabel($"Recent chains ({saved.Count})"));
            foreach (var chain in saved)
            {
                var captured = chain;
                var partCount = chain.Count;
                var joined = DictationOrchestrator.JoinChainText(chain);
                var chainColumn = Box.New(Orientation.Vertical, 2);
                // Each summary previews the joined chain text and a part count: 1 gives "(1
                // part)", 3 gives "(3 parts)".
                var summary = Label.New($"{Preview(joined)}  ({partCount} part{(partCount == 1 ? "" : "s")})");
                summary.Xalign = 0;
                summary.Wrap = true;
                summary.Halign = Align.Start;
                chainColumn.Append(summary);
                var actions = Box.New(Orientation.Horizontal, 10);
                // Each saved-chain action acts on the captured chain and then rebuilds the popover
                // to show the result.
                actions.Append(LinkAction("Append", () => { o.AppendChainToCurrent(captured); RefreshDictationPopover(); }));
                actions.Append(LinkAction("Make current", () => { o.RestoreChain(captured); RefreshDictationPopover(); }));
                actions.Append(LinkAction("Copy", () => { o.CopyChainText(captured); RefreshDictationPopover(); }));
                actions.Append(LinkAction("Delete", () => { o.DeleteSavedChain(captured); RefreshDictationPopover(); }));
                chainColumn.Append(actions);
                target.Append(chainColumn);
            }
        }
    }

    /// <summary>
    /// Reads the next sibling before removing a child, because after Remove the child no longer
    /// links to its former siblings.
    /// </summary>
    private static void ClearBox(Box box)
    {
        for (var child = box.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    private static Label CaptionLabel(string text)
    {
        var l = Label.New(text);
        l.AddCssClass("muted");
        l.Halign = Align.Start;
        l.Xalign = 0;
        return l;
    }

    /// <summary>
    /// Flat accent button aligned to the start, used for inline actions inside the popover.
    /// </summary>
    private static Button LinkAction(string label, Action onClick)
    {
        var btn = Button.NewWithLabel(label);
        btn.AddCssClass("flat");
        btn.AddCssClass("accent");
        btn.Halign = Align.Start;
        btn.OnClicked += (_, _) => onClick();
        return btn;
    }

    // Full-width, left-aligned flat button used as a native-menu-style action row.
    private static Button MenuAction(string label, Action onClick)
    {
        var btn = Button.NewWithLabel(label);
        btn.AddCssClass("flat");
        btn.Hexpand = true;
        var text = Label.New(label);
        text.Xalign = 0;
        text.Halign = Align.Start;
        btn.SetChild(text);
        btn.OnClicked += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Collapses line breaks into spaces and trims, then caps length at 80. For example, a
    /// 100-character text becomes its first 77 characters plus "…", while exactly 80 characters are
    /// kept whole. A null text gives an empty string.
    /// </summary>
    private static string Preview(string text)
    {
        var cleaned = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return cleaned.Length > 80 ? cleaned[..77] + "…" : cleaned;
    }

    /// <summary>
    /// Formats elapsed time coarsely: under 45 s "just now", under an hour whole minutes (at least
    /// 1), under a day hours, under a week days, otherwise the local month and day. For example, 50
    /// s gives "1m ago", 90 min "1h ago", 10 days a date. A future time is clamped to zero and
    /// reads "just now".
    /// </summary>
    private static string Relative(DateTimeOffset when)
    {
        var elapsed = DateTimeOffset.UtcNow - when.ToUniversalTime();
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        if (elapsed.TotalSeconds < 45) return "just now";
        // Math.Max keeps the 45–59 second range from printing "0m ago".
        if (elapsed.TotalMinutes < 60) return $"{Math.Max(1, (int)elapsed.TotalMinutes)}m ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
        if (elapsed.TotalDays < 7) return $"{(int)elapsed.TotalDays}d ago";
        return when.ToLocalTime().ToString("MMM d");
    }

    // MARK: - Panes

    private Widget BuildAccountPane(out Label accountStatus, out Label restoreStatus)
    {
        var page = TabBox();

        _crossAppCard = BuildCrossAppCard(out _crossAppHeadline);
        page.Append(_crossAppCard);

        _portfolioCard = BuildPortfolioCard(out _portfolioSignedIn, out _portfolioCrossLine);
        page.Append(_portfolioCard);

        accountStatus = Label.New(_vm.AccountStatus);
        accountStatus.AddCssClass("muted");
        accountStatus.Halign = Align.Start;
        accountStatus.Wrap = true;
        accountStatus.Xalign = 0;
        page.Append(accountStatus);

        _trialLabel = Label.New(string.Empty);
        _trialLabel.AddCssClass("muted");
        _trialLabel.Halign = Align.Start;
        _trialLabel.Xalign = 0;
        page.Append(_trialLabel);

        var buttons = Box.New(Orientation.Horizontal, 8);

        _accountSignInButton = new Button { Label = "Sign in" };
        _accountSignInButton.OnClicked += (_, _) => _vm.SignInAsync();
        _accountSignInButton.Visible = _vm.SignInVisible;
        buttons.Append(_accountSignInButton);

        _accountUpgradeButton = new Button { Label = "See plans" };
        _accountUpgradeButton.OnClicked += (_, _) => _vm.OpenUpgrade();
        _accountUpgradeButton.Visible = _vm.UpgradeVisible;
        buttons.Append(_accountUpgradeButton);

        _accountManageButton = new Button { Label = "Manage Subscription" };
        _accountManageButton.OnClicked += (_, _) => _vm.OpenManageSubscription();
        _accountManageButton.Visible = _vm.AccountCards.ShowManageSubscription;
        buttons.Append(_accountManageButton);

        // This button has no visibility rule and stays shown in every account state.
        var duplicateButton = new Button { Label = "Sync purchases" };
        duplicateButton.OnClicked += (_, _) => _vm.RestorePurchasesAsync();
        buttons.Append(duplicateButton);

        page.Append(buttons);

        // RestoreStatus may be null; it is shown as empty text and hidden unless
        // RestoreStatusVisible is set.
        restoreStatus = Label.New(_vm.RestoreStatus ?? string.Empty);
        restoreStatus.AddCssClass("muted");
        restoreStatus.Halign = Align.Start;
        restoreStatus.Wrap = true;
        restoreStatus.Xalign = 0;
        restoreStatus.Visible = _vm.RestoreStatusVisible;
        page.Append(restoreStatus);

        _accountSignOutButton = new Button { Label = "Sign out of this device" };
        _accountSignOutButton.AddCssClass("flat");
        _accountSignOutButton.Halign = Align.Start;
        _accountSignOutButton.MarginTop = 8;
        _accountSignOutButton.OnClicked += (_, _) => _vm.SignOutAsync();
        _accountSignOutButton.Visible = _vm.SignOutVisible;
        page.Append(_accountSignOutButton);

        // Applies the card state the view model already has before asking it to refresh
        // entitlements; later updates arrive as AccountCards property changes.
        SyncAccountCards();
        _vm.RefreshAccountEntitlements();
        return WrapScroll(page);
    }

    /// <summary>
    /// Card whose headline text is left empty here; SyncAccountCards supplies it and controls
    /// whether the card is shown.
    /// </summary>
    private Widget BuildCrossAppCard(out Label headline)
    {
        var card = Box.New(Orientation.Vertical, 4);
        card.AddCssClass("card");
        card.AddCssClass("accent");

        headline = Label.New(string.Empty);
        headline.AddCssClass("h2");
        headline.Halign = Align.Start;
        headline.Xalign = 0;
        headline.Wrap = true;
        card.Append(headline);

        var subline = Label.New("SayCopyPaste Pro is a separate purchase. Add it for unlimited dictation and full cross-device history.");
        subline.AddCssClass("muted");
        subline.Halign = Align.Start;
        subline.Xalign = 0;
        subline.Wrap = true;
        card.Append(subline);

        return card;
    }

    /// <summary>
    /// Card with a fixed title, two initially empty lines filled by SyncAccountCards and a link
    /// that opens subscription management.
    /// </summary>
    private Widget BuildPortfolioCard(out Label signedIn, out Label crossLine)
    {
        var card = Box.New(Orientation.Vertical, 4);
        card.AddCssClass("card");
        card.AddCssClass("accent");

        var title = Label.New("SayCopyPaste Pro");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        title.Xalign = 0;
        card.Append(title);

        signedIn = Label.New(string.Empty);
        signedIn.AddCssClass("muted");
        signedIn.Halign = Align.Start;
        signedIn.Xalign = 0;
        signedIn.Wrap = true;
        card.Append(signedIn);

        crossLine = Label.New(string.Empty);
        crossLine.AddCssClass("muted");
        crossLine.Halign = Align.Start;
        crossLine.Xalign = 0;
        crossLine.Wrap = true;
        card.Append(crossLine);

        var link = LinkButton("Manage at hollowbrook.example/account", _vm.OpenManageSubscription);
        link.Halign = Align.Start;
        card.Append(link);

        return card;
    }

    /// <summary>
    /// Copies the view model's AccountCards values onto both cards, the trial line and the manage
    /// button. It reads the whole AccountCards object each time, so every part updates together.
    /// </summary>
    private void SyncAccountCards()
    {
        var c = _vm.AccountCards;
        if (_crossAppCard != null) _crossAppCard.Visible = c.ShowCrossApp;
        _crossAppHeadline?.SetText(c.CrossAppHeadline);
        if (_portfolioCard != null) _portfolioCard.Visible = c.ShowPortfolio;
        if (_portfolioSignedIn != null)
        {
            _portfolioSignedIn.SetText(c.PortfolioSignedInAs);
            _portfolioSignedIn.Visible = c.ShowPortfolioSignedInAs;
        }
        if (_portfolioCrossLine != null)
        {
            _portfolioCrossLine.SetText(c.PortfolioCrossAppLine);
            _portfolioCrossLine.Visible = c.ShowPortfolioCrossAppLine;
        }
        if (_trialLabel != null)
        {
            _trialLabel.SetText(c.TrialLine);
            _trialLabel.Visible = c.ShowTrial;
        }
        if (_accountManageButton != null) _accountManageButton.Visible = c.ShowManageSubscription;
    }

    /// <summary>
    /// Builds the General tab: trigger-key dropdown, microphone picker and test, launch-at-login
    /// switch, speech-to-text note, analytics switch and device ID row.
    /// </summary>
    private Widget BuildGeneralPane()
    {
        var page = TabBox();

        page.Append(SectionTitle("Trigger key"));
        var choices = _vm.HotkeyOptions;
        // Labels are built in the same order as HotkeyOptions, so a dropdown index maps straight
        // back to its option.
        var labels = new string[choices.Length];
        for (var i = 0; i < choices.Length; i++)
        {
            labels[i] = choices[i].DisplayName();
        }

        var hotkeyList = StringList.New(labels);
        var dropdown = DropDown.New(hotkeyList, null);
        dropdown.Halign = Align.Start;
        // Array.IndexOf returns -1 when the current hotkey is not among the options; Math.Max then
        // selects the first entry.
        dropdown.SetSelected((uint)Math.Max(0, Array.IndexOf(choices, _vm.SelectedHotkey)));
        dropdown.OnNotify += (_, args) =>
        {
            // Notify fires for every property change on the dropdown; only "selected" is acted on.
            if (args.Pspec.GetName() != "selected")
            {
                return;
            }

            var index = (int)dropdown.GetSelected();
            // The range check ignores indexes outside the options array, including the
            // invalid-position value cast to int.
            if (index >= 0 && index < choices.Length)
            {
                _vm.SelectedHotkey = choices[index];
            }
        };
        page.Append(dropdown);
        page.Append(Muted(
            "Hold this key, talk, then release. Your transcript lands on the clipboard — paste with Ctrl+V."));
        page.Append(Muted(
            "Hold Ctrl while you trigger to append the new transcription onto the previous one — pause, resume, or extend without losing what you already said."));

        page.Append(SectionTitle("Microphone"));
        page.Append(BuildMicrophonePicker());

        page.Append(SectionTitle("Launch at login"));
        page.Append(Check("Launch SayCopyPaste when I sign in", _vm.LaunchAtLogin,
            v => _vm.LaunchAtLogin = v));

        page.Append(SectionTitle("Speech to text"));
        var engineRow = Box.New(Orientation.Horizontal, 8);
        var engineTitle = Label.New("Processing");
        engineTitle.Halign = Align.Start;
        engineTitle.Xalign = 0;
        engineRow.Append(engineTitle);
        var engineValue = Label.New("Secure cloud transcription");
        engineValue.AddCssClass("muted");
        engineValue.Halign = Align.End;
        engineValue.Hexpand = true;
        engineValue.Xalign = 1;
        engineRow.Append(engineValue);
        page.Append(engineRow);
        page.Append(Muted(
            "When you dictate, your speech is sent securely for transcription so the result can be pasted back into your app."));

        page.Append(SectionTitle("Privacy"));
        page.Append(Check("Help improve SayCopyPaste with app analytics", _vm.AnalyticsEnabled,
            v => _vm.AnalyticsEnabled = v));
        page.Append(Muted(
            "If enabled, we collect basic app events, setup progress, and error diagnostics to improve reliability. Your recordings and transcript text are never sent to analytics."));

        page.Append(SectionTitle("Device ID"));
        // The device ID is read once when the pane is built, shown in monospace and selectable;
        // Copy starts a clipboard write without awaiting it.
        var deviceId = SettingsService.Instance.Current.DeviceId;
        var deviceRow = Box.New(Orientation.Horizontal, 8);
        var deviceValue = Label.New(deviceId);
        deviceValue.SetMarkup($"<tt>{deviceId}</tt>");
        deviceValue.SetSelectable(true);
        deviceValue.Halign = Align.Start;
        deviceValue.Xalign = 0;
        deviceValue.Hexpand = true;
        deviceValue.Wrap = true;
        deviceRow.Append(deviceValue);
        var copyButton = Button.NewWithLabel("Copy");
        copyButton.Valign = Align.Center;
        copyButton.OnClicked += (_, _) => _ = _vm.Clipboard.WriteAsync(deviceId);
        deviceRow.Append(copyButton);
        page.Append(deviceRow);
        page.Append(Muted(
            "Anonymous identifier this device sends with each dictation. Share it with support if you need help applying Pro access to this device."));

        return WrapScroll(page);
    }

    /// <summary>
    /// Builds the microphone dropdown with "System default" at index 0 and each device at its list
    /// position plus one, then the help text and the test controls. For example, with devices A and
    /// B and B selected, the dropdown starts at index 2.
    /// </summary>
    private Widget BuildMicrophonePicker()
    {
        var column = Box.New(Orientation.Vertical, 6);

        var devices = _vm.MicrophoneDevices();
        var labels = new string[devices.Count + 1];
        labels[0] = "System default";
        for (var i = 0; i < devices.Count; i++)
        {
            labels[i + 1] = devices[i].Label;
        }

        var microphoneList = StringList.New(labels);
        var dropdown = DropDown.New(microphoneList, null);
        dropdown.Halign = Align.Start;
        var selectedId = _vm.SelectedMicrophoneId;
        uint selectedIndex = 0;
        // If the saved id matches no listed device, index 0 (System default) stays selected.
        for (var i = 0; i < devices.Count; i++)
        {
            if (string.Equals(devices[i].Id, selectedId, StringComparison.Ordinal))
            {
                selectedIndex = (uint)(i + 1);
                break;
            }
        }

        dropdown.SetSelected(selectedIndex);
        dropdown.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "selected")
            {
                return;
            }

            var index = (int)dropdown.GetSelected();
            // Index 0 or any index outside the device list stores a null id, meaning the system
            // default; otherwise the id of device index-1 is stored. The view model is then told
            // the device changed.
            _vm.SelectedMicrophoneId = index <= 0 || index > devices.Count ? null : devices[index - 1].Id;
            _vm.OnMicrophoneDeviceChanged();
        };
        column.Append(dropdown);

        // The help text depends on whether any device was found when the pane was built; the list
        // is not refreshed while the window stays open.
        column.Append(Muted(devices.Count == 0
            ? "No microphones detected. Connect one and reopen Settings. If it's plugged in but not listed, make sure it isn't muted or already in use by another app."
            : "Choose which microphone SayCopyPaste records from. \"System default\" follows your desktop's default input — pick a specific device if dictation isn't capturing sound."));
        column.Append(BuildMicrophoneTest());
        return column;
    }

    /// <summary>
    /// Builds the test button, a 0–1 level bar and a verdict label from the view model's current
    /// test state; SyncMicrophoneTest keeps all three current afterwards.
    /// </summary>
    private Widget BuildMicrophoneTest()
    {
        var test = _vm.MicrophoneTest;
        var group = Box.New(Orientation.Vertical, 6);
        group.MarginTop = 4;

        var row = Box.New(Orientation.Horizontal, 10);

        _micTestButton = Button.NewWithLabel(MicTestButtonLabel(test.IsRunning));
        _micTestButton.Valign = Align.Center;
        // The button toggles the test in the view model; its label and the polling timer change
        // only when MicrophoneTestChanged comes back.
        _micTestButton.OnClicked += (_, _) => _vm.ToggleMicrophoneTest();
        row.Append(_micTestButton);

        _micLevelBar = LevelBar.New();
        _micLevelBar.SetMode(LevelBarMode.Continuous);
        _micLevelBar.SetMinValue(0);
        _micLevelBar.SetMaxValue(1);
        _micLevelBar.SetValue(test.Level);
        _micLevelBar.Hexpand = true;
        _micLevelBar.Valign = Align.Center;
        _micLevelBar.HeightRequest = 12;
        row.Append(_micLevelBar);

        group.Append(row);

        _micVerdict = Muted(test.Message);
        group.Append(_micVerdict);
        return group;
    }

    private static string MicTestButtonLabel(bool running) => running ? "Stop test" : "Test microphone";

    /// <summary>
    /// Each timer tick asks the view model to poll the running test; the widgets change only
    /// through MicrophoneTestChanged.
    /// </summary>
    private void OnMicTestTick()
    {
        _vm.PollMicrophoneTest();
    }

    /// <summary>
    /// The change event is not handled inline; the widget update is posted through UiDispatcher.
    /// </summary>
    private void OnMicrophoneTestChanged()
    {
        UiDispatcher.Post(SyncMicrophoneTest);
    }

    /// <summary>
    /// Copies the test state onto the button label, level bar and verdict, then starts polling when
    /// a test runs and stops it when none does. For example, a level of 1.3 is shown as 1.0 and
    /// -0.2 as 0.
    /// </summary>
    private void SyncMicrophoneTest()
    {
        var test = _vm.MicrophoneTest;
        _micTestButton?.SetLabel(MicTestButtonLabel(test.IsRunning));
        _micLevelBar?.SetValue(Math.Clamp(test.Level, 0.0, 1.0));
        _micVerdict?.SetText(test.Message);

        if (test.IsRunning)
        {
            // The flag keeps repeated change events during one run from calling Start again.
            if (!_micTestTicking)
            {
                _micTestTicking = true;
                _micTestTimer.Start();
            }
        }
        else
        {
            StopMicTestTimer();
        }
    }

    /// <summary>
    /// Builds the Vocabulary tab: two entries and an Add button, a "Saved (n)" header, the entry
    /// list and an empty-state hint. The list is filled immediately and rebuilt whenever the store
    /// changes.
    /// </summary>
    private Widget BuildVocabularyPane()
    {
        var page = TabBox();

        page.Append(SectionTitle("Add term"));
        var entry = Box.New(Orientation.Horizontal, 8);
        _vocabMisheard = Entry.New();
        _vocabMisheard.SetPlaceholderText("Misheard (optional)");
        _vocabMisheard.Hexpand = true;
        entry.Append(_vocabMisheard);
        _vocabCorrect = Entry.New();
        _vocabCorrect.SetPlaceholderText("Correct");
        _vocabCorrect.Hexpand = true;
        entry.Append(_vocabCorrect);
        var add = Button.NewWithLabel("Add");
        add.AddCssClass("accent");
        add.OnClicked += (_, _) => OnVocabAdd();
        entry.Append(add);
        page.Append(entry);

        _vocabHeader = SectionTitle("Saved (0)");
        page.Append(_vocabHeader);
        _vocabListBox = Box.New(Orientation.Vertical, 6);
        page.Append(_vocabListBox);

        _vocabEmpty = Muted(
            "No terms yet. Add proper nouns, technical jargon, and brand names that dictation consistently mishears.");
        page.Append(_vocabEmpty);

        RebuildVocabList();
        return WrapScroll(page);
    }

    /// <summary>
    /// Requires a non-blank Correct value; Misheard may be empty. After adding, both entries are
    /// cleared and focus returns to Correct. The list itself is redrawn through the store's Changed
    /// event.
    /// </summary>
    private void OnVocabAdd()
    {
        var correct = _vocabCorrect?.GetText() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(correct))
        {
            return;
        }

        _vocab.Add(_vocabMisheard?.GetText() ?? string.Empty, correct);
        _vocabMisheard?.SetText(string.Empty);
        _vocabCorrect?.SetText(string.Empty);
        _vocabCorrect?.GrabFocus();
    }

    /// <summary>
    /// Store changes rebuild the list through UiDispatcher.Post instead of inline.
    /// </summary>
    private void OnVocabChanged()
    {
        UiDispatcher.Post(RebuildVocabList);
    }

    /// <summary>
    /// Rebuilds the whole list from a snapshot of the store entries, updates the count in the
    /// header and shows the empty hint only when there are none. Does nothing before the pane has
    /// been built.
    /// </summary>
    private void RebuildVocabList()
    {
        if (_vocabListBox is null)
        {
            return;
        }

        ClearBox(_vocabListBox);
        var entries = _vocab.Entries.ToList();
        _vocabHeader?.SetText($"Saved ({entries.Count})");
        if (_vocabEmpty is not null)
        {
            _vocabEmpty.Visible = entries.Count == 0;
        }

        foreach (var entry in entries)
        {
            var captured = entry;
            var row = Box.New(Orientation.Horizontal, 8);
            var textBox = Box.New(Orientation.Vertical, 0);
            textBox.Hexpand = true;
            var correct = Label.New(captured.Correct);
            correct.Halign = Align.Start;
            correct.Xalign = 0;
            correct.Wrap = true;
            textBox.Append(correct);
            // The "was:" line appears only when the entry has a non-blank misheard form.
            if (!string.IsNullOrWhiteSpace(captured.Misheard))
            {
                textBox.Append(Muted("was: " + captured.Misheard));
            }

            row.Append(textBox);
            var delete = Button.NewWithLabel("Delete");
            delete.Valign = Align.Center;
            // Delete removes the captured entry; the store's Changed event then triggers the
            // rebuild.
            delete.OnClicked += (_, _) => _vocab.Remove(captured);
            row.Append(delete);
            _vocabListBox.Append(row);
        }
    }

    /// <summary>
    /// Places the save-dictations switch above the history view; the history view's root takes the
    /// remaining height of the tab.
    /// </summary>
    private Widget BuildHistoryPane()
    {
        var outer = Box.New(Orientation.Vertical, 0);

        var header = TabBox();
        // Zero bottom margin so the history view sits directly under the switch section.
        header.MarginBottom = 0;
        header.Append(SectionTitle("Save & Sync"));
        header.Append(Check("Save dictations", _vm.SaveDictationsEnabled,
            v => _vm.SaveDictationsEnabled = v));
        header.Append(Muted(
            "Keep a history of your dictations on this device, synced to your other SayCopyPaste devices when you're signed in. Audio is never stored — only the transcript. Turning this off keeps existing entries."));
        outer.Append(header);

        _historyView.Root.Vexpand = true;
        outer.Append(_historyView.Root);
        return outer;
    }

    private Widget BuildAboutPane(out Button sendButton, out Label signedOutHint)
    {
        var page = TabBox();

        var versions = Label.New(_vm.VersionLabel);
        versions.AddCssClass("muted");
        versions.Halign = Align.Start;
        versions.Xalign = 0;
        page.Append(versions);

        var checkUpdates = Button.NewWithLabel(_vm.UpdateActionLabel);
        checkUpdates.Halign = Align.Start;
        checkUpdates.OnClicked += (_, _) => _vm.CheckForUpdatesAsync();
        // Stored so OnVmPropertyChanged can relabel it when UpdateActionLabel changes.
        _updateButton = checkUpdates;
        page.Append(checkUpdates);

        page.Append(SectionTitle("Early access"));
        page.Append(Check("Install beta updates", _vm.BetaUpdatesEnabled,
            v => _vm.BetaUpdatesEnabled = v));
        page.Append(Muted("New features and changes land here first, and things may break occasionally. But if that's your jam, hop in."));

        page.Append(SectionTitle(_diagVm.DiagnosticsSectionTitle));
        sendButton = Button.NewWithLabel(_diagVm.SendDiagnosticLabel);
        sendButton.Halign = Align.Start;
        sendButton.Visible = _diagVm.DiagnosticButtonVisible;
        sendButton.Sensitive = _diagVm.CanSendDiagnostic;
        sendButton.OnClicked += (_, _) => _diagVm.SendDiagnosticReportAsync();
        page.Append(sendButton);
        signedOutHint = Label.New(_diagVm.DiagnosticSignedOutHint);
        signedOutHint.AddCssClass("muted");
        signedOutHint.Halign = Align.Start;
        signedOutHint.Wrap = true;
        signedOutHint.Xalign = 0;
        signedOutHint.Visible = _diagVm.DiagnosticSignedOutHintVisible;
        page.Append(signedOutHint);

        // The switch created by SwitchRow is kept in a field so SyncDiagFromVm can set its value
        // when the view model changes.
        page.Append(GtkUi.SwitchRow(_diagVm.ErrorTelemetryToggleLabel, _diagVm.ErrorTelemetryEnabled,
            v => _diagVm.ErrorTelemetryEnabled = v, out var errorSwitch));
        _errorTelemetrySwitch = errorSwitch;
        page.Append(Muted(_diagVm.ErrorTelemetryToggleDescription));
        var telemetryChoiceBox = Box.New(Orientation.Vertical, 6);
        telemetryChoiceBox.Append(Muted(_diagVm.ErrorTelemetryChoiceLine));
        var telemetryChoiceButtons = Box.New(Orientation.Horizontal, 8);
        var sendBtn = Button.NewWithLabel(_diagVm.ErrorTelemetryChoiceSendLabel);
        sendBtn.OnClicked += (_, _) => _diagVm.ChooseSendErrorReports();
        var dontSendBtn = Button.NewWithLabel(_diagVm.ErrorTelemetryChoiceDontSendLabel);
        dontSendBtn.OnClicked += (_, _) => _diagVm.ChooseDontSendErrorReports();
        telemetryChoiceButtons.Append(sendBtn);
        telemetryChoiceButtons.Append(dontSendBtn);
        telemetryChoiceBox.Append(telemetryChoiceButtons);
        // The send/don't-send choice shows only while the view model reports that a choice is
        // still needed.
        telemetryChoiceBox.Visible = _diagVm.ErrorTelemetryNeedsChoice;
        _errorTelemetryChoice = telemetryChoiceBox;
        page.Append(telemetryChoiceBox);
        page.Append(Check(_diagVm.DiagnosticsToggleLabel, _diagVm.DiagnosticsEnabled,
            v => _diagVm.DiagnosticsEnabled = v));
        page.Append(Muted(_diagVm.DiagnosticsToggleDescription));
        page.Append(Check(_diagVm.VerboseDiagnosticsToggleLabel, _diagVm.VerboseDiagnosticsEnabled,
            v => _diagVm.VerboseDiagnosticsEnabled = v));
        page.Append(Muted(_diagVm.VerboseDiagnosticsToggleDescription));

        var links = Box.New(Orientation.Horizontal, 16);
        links.MarginTop = 8;
        links.Append(LinkButton("Privacy Policy", _vm.OpenPrivacy));
        links.Append(LinkButton("Terms of Service", _vm.OpenTerms));
        links.Append(LinkButton("Contact Support", _vm.OpenContact));
        links.Append(LinkButton("Refund Policy", _vm.OpenRefund));
        page.Append(links);

        var copyright = Label.New("© 2026 Hollowbrook Software");
        copyright.AddCssClass("muted");
        copyright.Halign = Align.Start;
        copyright.Xalign = 0;
        page.Append(copyright);

        return WrapScroll(page);
    }

    // MARK: - Sync

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.Status):
                    SyncStatus();
                    break;
                case nameof(MainWindowViewModel.UpdateActionLabel):
                    _updateButton?.SetLabel(_vm.UpdateActionLabel);
                    break;
                case nameof(MainWindowViewModel.AccountStatus):
                    _accountStatus.SetText(_vm.AccountStatus);
                    break;
                // RestoreStatus and RestoreStatusVisible share one handler that sets both text and
                // visibility, so either change leaves the pair consistent.
                case nameof(MainWindowViewModel.RestoreStatus):
                case nameof(MainWindowViewModel.RestoreStatusVisible):
                    _restoreStatus.SetText(_vm.RestoreStatus ?? string.Empty);
                    _restoreStatus.Visible = _vm.RestoreStatusVisible;
                    break;
                case nameof(MainWindowViewModel.SignInVisible):
                case nameof(MainWindowViewModel.SignOutVisible):
                case nameof(MainWindowViewModel.UpgradeVisible):
                    SyncAccountButtons();
                    break;
                case nameof(MainWindowViewModel.AccountCards):
                    SyncAccountCards();
                    break;
            }
        });
    }

    /// <summary>
    /// Every diagnostics property change, whatever its name, refreshes all diagnostics widgets at
    /// once.
    /// </summary>
    private void OnDiagPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(SyncDiagFromVm);
    }

    /// <summary>
    /// Full refresh of the header status and account widgets, used once at the end of construction.
    /// </summary>
    private void SyncFromVm()
    {
        SyncStatus();
        _accountStatus.SetText(_vm.AccountStatus);
        _restoreStatus.SetText(_vm.RestoreStatus ?? string.Empty);
        _restoreStatus.Visible = _vm.RestoreStatusVisible;
        SyncAccountButtons();
        SyncAccountCards();
    }

    private void SyncAccountButtons()
    {
        if (_accountSignInButton != null) _accountSignInButton.Visible = _vm.SignInVisible;
        if (_accountUpgradeButton != null) _accountUpgradeButton.Visible = _vm.UpgradeVisible;
        if (_accountSignOutButton != null) _accountSignOutButton.Visible = _vm.SignOutVisible;
    }

    /// <summary>
    /// The spinner runs only when the status text is exactly "Listening…" or "Transcribing…"; any
    /// other text, including a variant spelling, stops it.
    /// </summary>
    private void SyncStatus()
    {
        _statusLabel.SetText(_vm.Status);
        var busy = _vm.Status is "Listening…" or "Transcribing…";
        if (busy)
        {
            _statusSpinner.Start();
        }
        else
        {
            _statusSpinner.Stop();
        }
    }

    /// <summary>
    /// Reapplies the diagnostics button label, visibility and sensitivity, the signed-out hint, the
    /// telemetry switch value and the choice box visibility.
    /// </summary>
    private void SyncDiagFromVm()
    {
        _sendDiagnosticButton.SetLabel(_diagVm.SendDiagnosticLabel);
        _sendDiagnosticButton.Visible = _diagVm.DiagnosticButtonVisible;
        _sendDiagnosticButton.Sensitive = _diagVm.CanSendDiagnostic;
        _diagSignedOutHint.Visible = _diagVm.DiagnosticSignedOutHintVisible;
        GtkUi.SetSwitchValue(_errorTelemetrySwitch, _diagVm.ErrorTelemetryEnabled);
        if (_errorTelemetryChoice != null)
        {
            _errorTelemetryChoice.Visible = _diagVm.ErrorTelemetryNeedsChoice;
        }
    }

    /// <summary>
    /// Posts the outcome to UiDispatcher and drops it if the window is hidden by then. Otherwise it
    /// converts the outcome to the dialog's type, a short code on success or the server error on
    /// failure, and shows a dialog whose retry sends the report again.
    /// </summary>
    private void OnDiagnosticResultReady(DiagnosticReportOutcome outcome)
    {
        UiDispatcher.Post(() =>
        {
            // Only surface the result while this window is visible.
            if (!Visible)
            {
                return;
            }

            var gtkOutcome = outcome.Succeeded
                ? LanvabexDiagnosticReportOutcome.Success(outcome.ShortCode)
                : LanvabexDiagnosticReportOutcome.Failure(outcome.ServerError);
            LanvabexDiagnosticReportDialog.Present(this, gtkOutcome, () => _diagVm.SendDiagnosticReportAsync());
        });
    }

    // MARK: - Building blocks

    private static Widget TabHeader(string iconName, string label)
    {
        var column = Box.New(Orientation.Vertical, 2);
        column.Halign = Align.Center;
        var image = Image.NewFromIconName(iconName);
        image.Halign = Align.Center;
        column.Append(image);
        var text = Label.New(label);
        text.Halign = Align.Center;
        column.Append(text);
        return column;
    }

    /// <summary>
    /// Vertical container with the common tab spacing and margins used by every pane.
    /// </summary>
    private static Box TabBox()
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.MarginStart = 18;
        box.MarginEnd = 18;
        box.MarginTop = 16;
        box.MarginBottom = 16;
        return box;
    }

    /// <summary>
    /// Wraps a pane so it fills the tab and scrolls when its content is taller than the window.
    /// </summary>
    private static Widget WrapScroll(Widget child)
    {
        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetChild(child);
        return scroll;
    }

    /// <summary>
    /// Like LinkAction but without start alignment, so callers place it themselves.
    /// </summary>
    private static Button LinkButton(string label, Action onClick)
    {
        var btn = Button.NewWithLabel(label);
        btn.AddCssClass("flat");
        btn.AddCssClass("accent");
        btn.OnClicked += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Left-aligned heading with a top margin that separates it from the previous section.
    /// </summary>
    private static Label SectionTitle(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("section-title");
        label.Halign = Align.Start;
        label.Xalign = 0;
        label.MarginTop = 8;
        return label;
    }

    /// <summary>
    /// Wrapping, left-aligned secondary text used for every help line.
    /// </summary>
    private static Label Muted(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("muted");
        label.Wrap = true;
        label.Halign = Align.Start;
        label.Xalign = 0;
        return label;
    }

    private static Widget Check(string label, bool active, Action<bool> onToggled)
    {
        // A full-width styled switch row.
        return GtkUi.SwitchRow(label, active, onToggled);
    }

    /// <summary>
    /// Applies the shared theme for this app's offer id.
    /// </summary>
    private void ApplyAppCss()
    {
        GtkUi.ApplyAppTheme(OfferTheme.For("saycopypaste"), false);
    }
}
