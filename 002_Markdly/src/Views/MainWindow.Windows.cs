/*
 * Keeps track of every open document window of the application in one static registry. It also
 * tracks which window is in front and lets each secondary window follow the first window, which
 * owns recovery and session persistence. New and found documents are routed to the right window,
 * and windows are asked, hidden ("stepped aside"), retired and closed in a set order. Review Mode
 * is connected once to the shared view model and every registered window. Toolbar callbacks are
 * relayed through small holder objects back to their owning window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.ReviewMode;
using TalviDex;
using TalviDex.ReviewMode;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.Utilities;
using Markdly.ViewModels;

namespace Markdly.Views;


public sealed partial class MainWindow : global::Gtk.ApplicationWindow, IReviewDocumentWindow
{
    /// <summary>
    /// Registry of live windows in registration order; index 0 is the fallback front window, and a
    /// window leaves the list only when it is retired.
    /// </summary>
    private static readonly List<MainWindow> s_windows = new List<MainWindow>();

    /// <summary>
    /// Only the first call takes effect, because the context is stored before starting. By default
    /// the cover inputs read the view model's screen, guided-run and hard-block state and whether
    /// any registered window is full screen. Each view-model property change posts a cover refresh
    /// to the UI thread. Any failure is logged, never thrown.
    /// </summary>
    internal static void StartReviewMode(TaldaToManager manager, MainWindowViewModel vm, Func<ReviewCoverInputs>? coverInputs = null)
    {
        if (s_reviewContext != null)
        {
            return;
        }
        try
        {
            var context = new MarkdlyReviewContext(coverInputs ?? (() => new ReviewCoverInputs(
                vm.Screen, vm.IsGuidedRunActive, vm.IsHardBlocked, s_windows.Any(w => w._isFullScreen))));
            s_reviewContext = context;
            vm.PropertyChanged += (_, _) => UiDispatcher.Post(RefreshReviewCover);
            ReviewModeGtk.Start(manager,
                new ReviewModeConfiguration("Markdly", "markdly", () => ReviewChannel(vm.Settings.BetaUpdatesEnabled), null),
                context);
            // Windows registered before Review Mode starts are attached here; each one is attached
            // individually, so one failure does not stop the others.
            foreach (MainWindow window in s_windows)
            {
                window.AttachToReviewMode();
            }
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn("review_mode", "Review Mode could not start.", e);
        }
    }

    /// <summary>
    /// The configuration calls this through a lambda, so the channel follows the current setting:
    /// true gives "beta" and false gives "stable".
    /// </summary>
    internal static string ReviewChannel(bool betaUpdatesEnabled)
    {
        return betaUpdatesEnabled ? "beta" : "stable";
    }

    /// <summary>
    /// Does nothing until Review Mode has created its context; retirement calls it so the cover
    /// reflects the remaining windows.
    /// </summary>
    internal static void RefreshReviewCover()
    {
        s_reviewContext?.Refresh();
    }

    private void AttachToReviewMode()
    {
        try
        {
            ReviewModeGtk.AttachWindow(this, null);
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn("review_mode", "Review Mode could not attach a window.", e);
        }
    }

    private global::Gtk.Button CreateReviewButton()
    {
        global::Gtk.Button button = ReviewModeGtk.CreateButton(this);
        button.Valign = global::Gtk.Align.Center;
        ReviewButton = button;
        return button;
    }

    string IReviewDocumentWindow.ReviewViewMode => ViewModeNames.Label(_viewMode);

    /// <summary>
    /// Reports the bare file name only for a saved document, e.g. "docs/notes.md" gives "notes.md";
    /// an untitled document gives null.
    /// </summary>
    string? IReviewDocumentWindow.ReviewFileName =>
        !string.IsNullOrEmpty(_active.FilePath) ? Path.GetFileName(_active.FilePath) : null;

    string IReviewDocumentWindow.ReviewTitle => _active.DisplayName;

    /// <summary>
    /// Reports false while the sidebar widget has not been built.
    /// </summary>
    bool IReviewDocumentWindow.ReviewSidebarOpen => _workspaceSidebar?.GetVisible() ?? false;

    /// <summary>
    /// The first window holds no reference to a first window; each later window points at it, so
    /// FirstWindow resolves to the first window everywhere.
    /// </summary>
    private bool IsFirstWindow => _firstWindow == null;

    private MainWindow FirstWindow => _firstWindow ?? this;

    private static IReadOnlyList<MainWindow> DocumentWindows => s_windows;

    /// <summary>
    /// Falls back to the first registered window when the stored front is unset, retired or
    /// unregistered. With an empty registry, the index lookup throws.
    /// </summary>
    private static MainWindow FrontWindow
    {
        get
        {
            MainWindow? front = s_front;
            if (front == null || front._retired || !s_windows.Contains(front))
            {
                return s_windows[0];
            }
            return front;
        }
    }

    private bool IsFrontWindow => FrontWindow == this;

    /// <summary>
    /// Flattens the sessions of every window in registration order; the update checks and id
    /// lookups rely on it.
    /// </summary>
    private static IEnumerable<DocumentSession> AllSessions => s_windows.SelectMany(w => w._sessions);

    private bool AnyOtherWindowShowing => s_windows.Any(w => w != this && w.Visible);

    /// <summary>
    /// Recovery is owned by the first window and shared by the rest.
    /// </summary>
    private RecoveryService Recovery => FirstWindow._recovery;

    private NewDocumentPlacement Placement => NewDocumentPlacements.Parse(Settings?.OpenNewDocumentsIn);

    /// <summary>
    /// A guided run keeps every document in a single window.
    /// </summary>
    private bool KeepsOneWindow => _vm.IsGuidedRunActive;

    /// <summary>
    /// The first window to register becomes front until BecomeFront moves it.
    /// </summary>
    private void RegisterWindow()
    {
        s_windows.Add(this);
        if (s_front == null)
        {
            s_front = this;
        }
    }

    /// <summary>
    /// Copies another window's current size as the default size. Errors and non-positive sizes are
    /// ignored, so the window keeps its own default.
    /// </summary>
    private void SizeLike(global::Gtk.Window? like)
    {
        int width = 0;
        int height = 0;
        try
        {
            if (like != null)
            {
                width = like.GetWidth();
                height = like.GetHeight();
            }
        }
        catch
        {
        }
        if (width > 0 && height > 0)
        {
            SetDefaultSize(width, height);
        }
    }

    /// <summary>
    /// The landing rules decide; any answer other than NewWindow reuses this window.
    /// </summary>
    private MainWindow WindowForOpenedDocument()
    {
        if (DocumentLandings.ForOpened(_active.IsPristineUntitled, Placement, KeepsOneWindow) != DocumentLanding.NewWindow)
        {
            return this;
        }
        return OpenDocumentWindow(true);
    }

    private MainWindow OpenDocumentWindow(bool presentNow)
    {
        // The new window shares the application and view model and is tied to the first window; a
        // window that is not presented stays out of front.
        var window = new MainWindow(_app, _vm, FirstWindow, this);
        if (presentNow)
        {
            window.Present();
            window.BecomeFront();
        }
        return window;
    }

    /// <summary>
    /// Builds one list of session paths per window, lets DocumentLandings find the pair (window
    /// index, session index), and maps that pair back onto the registry. The indices are valid only
    /// for the lists built in this call.
    /// </summary>
    private static (MainWindow Window, DocumentSession Session)? FindOpen(string path)
    {
        (int, int)? found = DocumentLandings.FindOpen(
            s_windows.Select<MainWindow, IReadOnlyList<string>>(w => w._sessions.Select(s => s.FilePath).ToList()).ToList(),
            path);
        if (!found.HasValue)
        {
            return null;
        }
        var (windowIndex, sessionIndex) = found.Value;
        MainWindow window = s_windows[windowIndex];
        return (window, window._sessions[sessionIndex]);
    }

    private static MainWindow? WindowHolding(string path)
    {
        return FindOpen(path)?.Window;
    }

    /// <summary>
    /// Returns true after focusing the existing tab and posting a notice such as "notes.md is
    /// already open.", so the caller skips opening the file again.
    /// </summary>
    private static bool ShowIfOpen(string path)
    {
        if (FindOpen(path) is not { } open)
        {
            return false;
        }
        open.Window.BringIntoView(open.Session);
        open.Window.SetStatus(Path.GetFileName(path) + " is already open.", StatusKind.Notice);
        return true;
    }

    /// <summary>
    /// A stepped-aside window is shown again first. Present failures are ignored so the front
    /// change and tab switch still happen.
    /// </summary>
    private void BringIntoView(DocumentSession session)
    {
        if (_steppedAside)
        {
            ComeBack();
        }
        try
        {
            Present();
        }
        catch
        {
        }
        BecomeFront();
        SwitchTo(session);
    }

    /// <summary>
    /// The recovered text is marked dirty so it counts as unsaved. Secondary windows refresh their
    /// title, word count and tab strip here; the first window does not refresh them in this method.
    /// </summary>
    private void PlaceRecoveredDocument(RecoveredDocument document)
    {
        PrepareSessionForOpen(document.OriginalPath);
        _editor.Text = document.Text;
        CurrentFilePath = document.OriginalPath;
        IsDirty = true;
        if (!IsFirstWindow)
        {
            UpdateTitle();
            UpdateWordCount();
            SyncTabStrip();
        }
    }

    /// <summary>
    /// A null key means the front window's active document, a string is matched against session ids
    /// across all windows, and any other key type finds nothing.
    /// </summary>
    private static DocumentSession? SessionInAnyWindow(object? key)
    {
        if (key == null)
        {
            return FrontWindow._active;
        }
        if (key is string id)
        {
            return AllSessions.FirstOrDefault(s => s.Id == id);
        }
        return null;
    }

    private static void RefreshEveryRecentMenu()
    {
        foreach (MainWindow window in s_windows)
        {
            window.RefreshRecentMenu();
        }
    }

    /// <summary>
    /// Retired, unregistered or already-front windows return early, so the rebinding below runs
    /// only on a real change. The front pointer moves first; then the document hooks, cloud state,
    /// MCP document and search root are moved to this window's document.
    /// </summary>
    private void BecomeFront()
    {
        if (_retired || !s_windows.Contains(this))
        {
            return;
        }
        if (s_front == this)
        {
            return;
        }
        s_front = this;
        BindDocumentHooks();
        _vm.RefreshCloudState();
        SyncCloudControl();
        PublishMcpDocument();
        Shell?.Search?.UpdateRoot(CurrentFilePath);
    }

    /// <summary>
    /// Prepares a secondary window to show the editor directly with the default "split" view when
    /// settings are absent. It ends clean (IsDirty false) with its title, word count and tab strip
    /// refreshed.
    /// </summary>
    private void RevealAnotherWindow()
    {
        _editorSeeded = true;
        _recoveryOffered = true;
        _lastScreen = _vm.Screen;
        _stack.SetVisibleChildName("content");
        ShowEditorInHost();
        _status.SetResting(_vm.StatusBanner);
        _versionText.SetText("v" + Constants.Version);
        SyncTrialChip();
        ApplyViewMode(Settings?.ViewMode ?? "split");
        RealizePreview();
        FollowSettings();
        UpdateEditorReadOnly();
        IsDirty = false;
        UpdateTitle();
        UpdateWordCount();
        SyncTabStrip();
    }

    /// <summary>
    /// Reapplies settings to this window, falling back to size 14, "Auto" appearance and
    /// highlighting on when settings are null. The theme is subscribed once: the flag is set only
    /// when a theme exists, so a later call can still subscribe.
    /// </summary>
    private void FollowSettings()
    {
        ApplyFontSize(Settings?.EditorFontSize ?? 14, false);
        ApplyAppearance(Settings?.AppearanceMode ?? "Auto");
        RefreshRecentMenu();
        RefreshVimEnabled();
        _editor.EnableSyntaxHighlighting(() => Settings?.SyntaxHighlightEnabled ?? true);
        _editor.RefreshHighlighting();
        if (!_themeSubscribed)
        {
            ThemeService? theme = Shell?.Theme;
            if (theme != null)
            {
                theme.Changed += OnThemeChanged;
                _themeSubscribed = true;
            }
        }
        // Restyling waits until the preview is ready.
        if (_previewReady)
        {
            RestyleVisual();
        }
    }

    /// <summary>
    /// A secondary window is shown only when loading has finished and the screen is Editor or
    /// Settings; visibility errors are ignored. Settings are reapplied only on entering Editor from
    /// another screen, which _lastScreen tracks.
    /// </summary>
    private void SyncAnotherWindowScreen()
    {
        if (_retired)
        {
            return;
        }
        ShellScreen screen = _vm.Screen;
        bool shouldShow = !_vm.IsLoading && (screen is ShellScreen.Editor or ShellScreen.Settings);
        try
        {
            if (Visible != shouldShow)
            {
                SetVisible(shouldShow);
            }
        }
        catch
        {
        }
        UpdateEditorReadOnly();
        if (screen == ShellScreen.Editor && _lastScreen != ShellScreen.Editor)
        {
            FollowSettings();
        }
        _lastScreen = screen;
    }

    /// <summary>
    /// Handles a close request; returning true keeps the window open. It refuses once for dirty
    /// sessions unless the close was allowed, the app is quitting or the shell is hard blocked, and
    /// _closingWindowOnly keeps it to one queued prompt. Otherwise the window retires and closes.
    /// </summary>
    private bool AnotherWindowCloseRequested()
    {
        if (!_allowClose && !s_quitting
            && _sessions.Any(s => s.IsDirty)
            && Shell?.IsHardBlocked != true)
        {
            if (!_closingWindowOnly)
            {
                _closingWindowOnly = true;
                Later(() => _ = AskThenCloseAsync());
            }
            return true;
        }
        RetireAnotherWindow(true);
        return false;
    }

    /// <summary>
    /// Asks about each dirty session over a snapshot of the list, switching to it first. A declined
    /// prompt or an exception leaves the window open, and finally clears the flag so a later close
    /// can ask again. Only after every prompt passes is the close allowed and queued.
    /// </summary>
    private async Task AskThenCloseAsync()
    {
        try
        {
            foreach (DocumentSession session in _sessions.ToList())
            {
                if (session.IsDirty)
                {
                    SwitchTo(session);
                    if (!await ConfirmDiscardIfDirtyAsync())
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "close_window_failed exception=" + e.GetType().FullName, null);
            return;
        }
        finally
        {
            _closingWindowOnly = false;
        }
        _allowClose = true;
        CloseSoon();
    }

    /// <summary>
    /// Runs once per window. It detects the last showing window (the first window stepped aside and
    /// no other visible) and then treats the app as quitting. It unregisters the window, unhooks
    /// view-model and theme events, and hands front to another window.
    /// </summary>
    private void RetireAnotherWindow(bool writeSession = true)
    {
        if (_retired)
        {
            return;
        }
        _retired = true;
        bool lastShowing = IsLastWindowShowing();
        if (lastShowing)
        {
            s_quitting = true;
        }
        // Recovery data for this window's documents is cleared only when the window closes on its
        // own, not during a quit.
        if (!s_quitting)
        {
            foreach (DocumentSession session in _sessions)
            {
                Recovery?.ClearDocument(session.Id);
            }
        }
        s_windows.Remove(this);
        RefreshReviewCover();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.OpenCloudLibraryRequested -= OnOpenCloudLibraryRequested;
        _vm.CloudMessage -= OnCloudMessage;
        if (_themeSubscribed)
        {
            ThemeService? theme = Shell?.Theme;
            if (theme != null)
            {
                theme.Changed -= OnThemeChanged;
            }
        }
        _themeSubscribed = false;
        if (s_front == this)
        {
            s_front = null;
            // The next front window is the last visible registered window, or else the first
            // remaining one.
            MainWindow? next = s_windows.LastOrDefault(w => w.Visible) ?? s_windows.FirstOrDefault();
            next?.BecomeFront();
        }
        if (!s_quitting && writeSession)
        {
            FirstWindow.PersistSessionDocuments();
        }
        // Without a quit the first window is told; during a quit it is told only when this was the
        // last showing window, so the stepped-aside first window can then close.
        if (!s_quitting || lastShowing)
        {
            FirstWindow.OtherWindowClosed();
        }
    }

    private bool IsLastWindowShowing()
    {
        // True when the first window is hidden and no other registered window is visible.
        return FirstWindow._steppedAside && !s_windows.Any(w => w != this && w.Visible);
    }

    /// <summary>
    /// Retires without writing the session. Setting _allowClose first lets the following close
    /// request pass, and the repeat retirement in that handler returns early.
    /// </summary>
    private void RetireUnusedWindow()
    {
        _allowClose = true;
        RetireAnotherWindow(false);
        try
        {
            Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The callback returns false, so the action runs once at idle priority.
    /// </summary>
    private static void Later(Action action)
    {
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            action();
            return false;
        });
    }

    /// <summary>
    /// Runs the action once after the delay, truncated to whole milliseconds, e.g. 1.5 s gives
    /// 1500.
    /// </summary>
    private static void RunAfter(TimeSpan delay, Action action)
    {
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, (uint)delay.TotalMilliseconds, () =>
        {
            action();
            return false;
        });
    }

    /// <summary>
    /// _closeQueued makes repeated calls queue only one close, and it is never reset here; close
    /// errors are swallowed.
    /// </summary>
    private void CloseSoon()
    {
        if (_closeQueued)
        {
            return;
        }
        _closeQueued = true;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            try
            {
                Close();
            }
            catch
            {
            }
            return false;
        });
    }

    /// <summary>
    /// Asks about dirty sessions like a window close, then removes every session. If no other
    /// window is showing, the window really closes. Otherwise it is hidden and marked stepped
    /// aside, front passes to the last other visible window, and the session list is persisted.
    /// </summary>
    private async Task StepAsideAsync()
    {
        try
        {
            foreach (DocumentSession session in _sessions.ToList())
            {
                if (session.IsDirty)
                {
                    SwitchTo(session);
                    if (!await ConfirmDiscardIfDirtyAsync())
                    {
                        return;
                    }
                }
            }
            // Sessions are removed only after every dirty one has been confirmed, so a declined
            // prompt leaves all tabs in place.
            foreach (DocumentSession session in _sessions.ToList())
            {
                RemoveSession(session);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "close_window_failed exception=" + e.GetType().FullName, null);
            return;
        }
        finally
        {
            _closingWindowOnly = false;
        }
        if (!AnyOtherWindowShowing)
        {
            _allowClose = true;
            CloseSoon();
            return;
        }
        _steppedAside = true;
        SetVisible(false);
        if (IsFrontWindow)
        {
            s_windows.LastOrDefault(w => w != this && w.Visible)?.BecomeFront();
        }
        PersistSessionDocuments();
    }

    /// <summary>
    /// A stepped-aside window comes back (shown, presented, made front); a visible one is
    /// presented, with failures logged, and made front.
    /// </summary>
    private void BringForward()
    {
        if (_steppedAside)
        {
            ComeBack();
            return;
        }
        try
        {
            Present();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "first_window_present_failed exception=" + e.GetType().FullName, null);
        }
        BecomeFront();
    }

    /// <summary>
    /// Calling this on a window that is not stepped aside does nothing; a show failure is logged
    /// but the window still becomes front.
    /// </summary>
    private void ComeBack()
    {
        if (!_steppedAside)
        {
            return;
        }
        _steppedAside = false;
        try
        {
            SetVisible(true);
            Present();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "first_window_show_failed exception=" + e.GetType().FullName, null);
        }
        BecomeFront();
    }

    /// <summary>
    /// Acts only on the first window, and only when it is stepped aside and no other window remains
    /// registered; it then closes it.
    /// </summary>
    private void OtherWindowClosed()
    {
        if (!IsFirstWindow || !_steppedAside || s_windows.Count > 1)
        {
            return;
        }
        _allowClose = true;
        CloseSoon();
    }

    private void CloseEveryOtherWindow()
    {
        // Quitting is set before closes are queued, so retirement skips clearing recovery data and
        // writing the session, and _allowClose bypasses the dirty prompt.
        s_quitting = true;
        foreach (MainWindow window in s_windows.Where(w => w != this).ToList())
        {
            window._allowClose = true;
            window.CloseSoon();
        }
    }

    /// <summary>
    /// Remembers the first window's size for the next launch; a resize settles for half a second
    /// before it is written, and full screen or maximized sizes are not kept.
    /// </summary>
    private void SaveWindowFrame()
    {
        if (!IsFirstWindow || _frameSavePending || _isFullScreen || IsMaximized()) return;
        _frameSavePending = true;
        UiTimer.PostAfter(TimeSpan.FromMilliseconds(500), () =>
        {
            _frameSavePending = false;
            GetDefaultSize(out var width, out var height);
            // Skips the write when settings are absent, the size is not positive or nothing
            // changed, e.g. 1200×800 saved again gives no save.
            if (Settings is not { } s || width <= 0 || height <= 0 || (s.WindowWidth == width && s.WindowHeight == height)) return;
            s.WindowWidth = width;
            s.WindowHeight = height;
            s.Save();
        });
    }

    /// <summary>
    /// True while a save is waiting on its timer, so resizes within the half second coalesce into
    /// one write.
    /// </summary>
    private bool _frameSavePending;

    /// <summary>
    /// With recovery started, the decision goes to UnlockedDocuments using a fresh snapshot, the
    /// count of unlocked documents with changes and the user's earlier choice. Otherwise a restart
    /// is allowed only when no session in any window is dirty.
    /// </summary>
    private bool CanRestartForUpdate()
    {
        RecoveryService? recovery = _recovery;
        if (recovery != null && recovery.IsStarted)
        {
            return UnlockedDocuments.MayRestartForUpdate(recovery.SnapshotNow(), UnlockedWithChanges(), _restartOverUnlockedChosen);
        }
        return !AllSessions.Any(s => s.IsDirty);
    }

    /// <summary>
    /// Clears the earlier choice, then asks on the UI thread. With unlocked changes, the unlocked
    /// prompt's answer is both returned and remembered for CanRestartForUpdate; otherwise only a
    /// Primary answer to the update prompt counts as yes. Unwrap flattens the nested task.
    /// </summary>
    private async Task<bool> ConfirmUpdateRestartAsync(string version)
    {
        _restartOverUnlockedChosen = false;
        if (await UiDispatcher.InvokeAsync<int>(UnlockedWithChanges) > 0)
        {
            bool chosen = await UiDispatcher.InvokeAsync<Task<bool>>(() => ConfirmDialog.UnlockedRestartPrompt(this)).Unwrap();
            _restartOverUnlockedChosen = chosen;
            return chosen;
        }
        return await UiDispatcher.InvokeAsync<Task<ConfirmResult>>(() => ConfirmDialog.UpdatePrompt(this, version)).Unwrap()
            == ConfirmResult.Primary;
    }

    /// <summary>
    /// Focus re-arms the activation poll only when the overlay is a money-surface view model.
    /// </summary>
    private void OnFocusEntered(global::Gtk.EventControllerFocus sender, EventArgs args)
    {
        (_vm.OverlayViewModel as MoneySurfaceViewModel)?.ReArmActivationPoll();
    }

    private void CloseLater()
    {
        Later(Close);
    }

    /// <summary>
    /// Repeated notifications do nothing because StartReviewMode starts once.
    /// </summary>
    private void OnAccountManagerReady(TaldaToManager manager)
    {
        StartReviewMode(manager, _vm, null);
    }

    /// <summary>
    /// Retired windows ignore status text.
    /// </summary>
    private void ShowStatusText(string text)
    {
        if (!_retired)
        {
            _statusText.SetText(text);
        }
    }

    /// <summary>
    /// Missing widgets are skipped, so onboarding never registers a null anchor.
    /// </summary>
    private void RegisterOnboardingAnchor(string id, global::Gtk.Widget? widget)
    {
        if (widget == null)
        {
            return;
        }
        _onboardingHost.RegisterAnchor(id, widget, MarkdlyExperience.CornerRadiusFor(id));
    }

    private void OnDocumentEdited(object? sender, EventArgs args)
    {
        _vm.NoteDocumentEdited();
    }

    /// <summary>
    /// Reacts only to "is-active" changes, and only when the window gained activity.
    /// </summary>
    private void OnWindowNotify(GObject.Object sender, GObject.Object.NotifySignalArgs args)
    {
        if (args.Pspec.GetName() != "is-active")
        {
            return;
        }
        if (!IsActive)
        {
            return;
        }
        BecomeFront();
        _vm.NoteAppResumed();
    }

    /// <summary>
    /// The label is captured in a closure; the entry's last two values stay null.
    /// </summary>
    internal static Markdly.Gtk.OverflowToolbar.MenuEntry MenuItem(string label, Action run, Func<bool>? enabled = null)
    {
        return new Markdly.Gtk.OverflowToolbar.MenuEntry(() => label, run, enabled, null, null);
    }

    /// <summary>
    /// Exactly one mode button carries "suggested-action": the one whose mode matches the active
    /// mode.
    /// </summary>
    private static void MarkViewModeButton(global::Gtk.Button? button, string buttonMode, string activeMode)
    {
        if (button == null)
        {
            return;
        }
        if (buttonMode == activeMode)
        {
            button.AddCssClass("suggested-action");
            return;
        }
        button.RemoveCssClass("suggested-action");
    }

    /// <summary>
    /// Fire-and-forget; StepAsideAsync logs its own failures.
    /// </summary>
    private void StepAside()
    {
        _ = StepAsideAsync();
    }

    private sealed partial class ToolbarActions
    {
        /// <summary>
        /// The window every toolbar callback acts on; the remaining fields are the widgets those
        /// callbacks read.
        /// </summary>
        public MainWindow owner;
        public global::Gtk.Button undoButton;
        public global::Gtk.Button redoButton;
        public Markdly.Gtk.OverflowToolbar bar;
        public global::Gtk.Label wordCount;

        internal void OnTrialChipClicked(object? sender, EventArgs args)
        {
            owner._vm.OpenOffersFromChip();
        }

        internal void CloseTab(DocumentSession session)
        {
            owner.CloseSessionAsync(session);
        }

        internal void CloseOtherTabs(DocumentSession session)
        {
            owner.CloseOtherSessionsAsync(session);
        }

        internal void NewTab()
        {
            owner.FileNew(true);
        }

        internal bool RenameTab(DocumentSession session, string typed)
        {
            return owner.CommitTabRename(session, typed);
        }

        internal void FocusDocument()
        {
            owner.FocusDocument();
        }

        internal global::Gtk.Button CreateViewModeButton(string label, string tooltip, string mode)
        {
            var click = new ViewModeButtonClick();
            click.actions = this;
            click.mode = mode;
            global::Gtk.Button button = global::Gtk.Button.NewWithLabel(label);
            button.TooltipText = tooltip;
            button.Valign = global::Gtk.Align.Center;
            button.AddCssClass("md-view-mode-button");
            button.OnClicked += click.OnClicked;
            return button;
        }

        /// <summary>
        /// Ignored while the shell is hard blocked; the visual editor takes undo when it is the
        /// target, otherwise the source editor does. Redo follows the same routing.
        /// </summary>
        internal void Undo()
        {
            if (owner.Shell?.IsHardBlocked == true)
            {
                return;
            }
            if (owner.VisualIsTarget)
            {
                owner._visual.Undo();
                return;
            }
            owner._editor.Undo();
        }

        internal void Redo()
        {
            if (owner.Shell?.IsHardBlocked == true)
            {
                return;
            }
            if (owner.VisualIsTarget)
            {
                owner._visual.Redo();
                return;
            }
            owner._editor.Redo();
        }

        internal void OnUndoClicked(global::Gtk.Button sender, EventArgs args)
        {
            Undo();
        }

        internal void OnRedoClicked(global::Gtk.Button sender, EventArgs args)
        {
            Redo();
        }

        /// <summary>
        /// Availability mirrors the buttons' sensitivity rather than querying the editors.
        /// </summary>
        internal bool CanUndo()
        {
            return undoButton.GetSensitive();
        }

        internal bool CanRedo()
        {
            return redoButton.GetSensitive();
        }

        /// <summary>
        /// An empty id gives a fixed item filed under "bold"; any other id makes an overflowable
        /// item whose menu entry applies the same format.
        /// </summary>
        internal global::Gtk.Button AddFormatButton(string id, string label, string tooltip, MarkdownFormatAction action, bool markup = false)
        {
            global::Gtk.Button button = owner.FormatButton(label, tooltip, action, markup);
            if (id.Length == 0)
            {
                bar.AddFixed(button, "bold");
            }
            else
            {
                bar.AddItem(button, id, new[] { MenuItem(tooltip, () => owner.ApplyFormat(action)) });
            }
            return button;
        }

        internal void InsertPageBreak()
        {
            owner.ApplyFormat(MarkdownFormatAction.PageBreak);
        }

        internal void OnOutlineClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.ToggleOutline();
        }

        internal void CopyRich()
        {
            owner.CopyRichAsync();
        }

        internal void OnFontSmallerClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.StepFont(-1);
        }

        internal void OnFontLargerClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.StepFont(1);
        }

        internal void FontSmaller()
        {
            owner.StepFont(-1);
        }

        internal void FontLarger()
        {
            owner.StepFont(1);
        }

        internal void OnAppearanceClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.CycleAppearance();
        }

        /// <summary>
        /// One entry per mode in the "Appearance" group; it shows the mode string as its label and
        /// is checked while the owner's appearance equals it.
        /// </summary>
        internal Markdly.Gtk.OverflowToolbar.MenuEntry AppearanceEntry(string mode)
        {
            var choice = new AppearanceChoice();
            choice.actions = this;
            choice.mode = mode;
            return new Markdly.Gtk.OverflowToolbar.MenuEntry(choice.Label, choice.Apply, null, choice.IsSelected, "Appearance");
        }

        /// <summary>A view-mode tab's click: the window takes the mode, and the guided run hears of it.</summary>
        private sealed class ViewModeButtonClick
        {
            /// <summary>
            /// Set right after construction by CreateViewModeButton.
            /// </summary>
            public ToolbarActions actions;
            public string mode;

            internal void OnClicked(global::Gtk.Button sender, EventArgs args)
            {
                actions.owner.ApplyViewMode(mode);
                actions.owner._vm.NoteViewModeChosen(mode);
            }
        }

        /// <summary>One appearance in the overflow menu's Appearance submenu.</summary>
        private sealed class AppearanceChoice
        {
            public ToolbarActions actions;
            public string mode;

            internal string Label() => mode;

            internal void Apply() => actions.owner.SetAppearance(mode);

            internal bool IsSelected() => actions.owner._appearance == mode;
        }

        internal string WordCountText()
        {
            return wordCount.GetText();
        }

        /// <summary>
        /// The window becomes front first so the cloud state is bound to its document; the command
        /// runs only when it reports it can.
        /// </summary>
        internal void OnAddToCloudClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.BecomeFront();
            if (owner._vm.AddToCloudCommand?.CanExecute(null) == true)
            {
                owner._vm.AddToCloudCommand.Execute(null);
            }
        }

        /// <summary>
        /// Stores the compact flag, then redraws the cloud control from it.
        /// </summary>
        internal void SetCloudCompact(bool compact)
        {
            owner._cloudCompact = compact;
            owner.SyncCloudControl();
        }

        internal void OnSidebarClicked(global::Gtk.Button sender, EventArgs args)
        {
            owner.ToggleSidebar();
        }

        /// <summary>
        /// Settings open only from the editor screen. The first window is brought forward first,
        /// coming back if it was stepped aside.
        /// </summary>
        internal void OnSettingsClicked(global::Gtk.Button sender, EventArgs args)
        {
            if (owner._vm.Screen == ShellScreen.Editor
                && owner._vm.OpenSettingsCommand?.CanExecute(null) == true)
            {
                owner.FirstWindow.BringForward();
                owner._vm.OpenSettingsCommand.Execute(null);
            }
        }
    }
}
