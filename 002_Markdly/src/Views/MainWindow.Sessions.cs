namespace Markdly.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Markdly.Gtk;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.ViewModels;
using Markdly.Views.Editor;
using TalviDex;

public sealed partial class MainWindow : global::Gtk.ApplicationWindow, IReviewDocumentWindow
{
    private void SwitchTo(DocumentSession? target)
    {
        // The re-entry flag stops nested switches raised by the calls below (buffer attach, tab
        // strip sync) from starting a second switch mid-way.
        if (target == null || ReferenceEquals(target, _active) || _switchingSession)
        {
            return;
        }

        // Only a live, tracked session may become active. UpdateWordCount persists the current
        // offset into _active.VerticalScrollOffset, so letting a retired (closed) session through
        // would resurrect it as a live tab — the ghost this guard keeps out.
        if (!_sessions.Contains(target))
        {
            return;
        }

        // Set before any state changes and cleared in finally, so a throwing step still lets later
        // switches through.
        _switchingSession = true;
        try
        {
            // Remember where the departing document was scrolled — the editor's buffer is
            // shared across sessions, so without this the view would follow the buffer
            // rather than staying with the session.
            _active.VerticalScrollOffset = _editor.VerticalScrollOffset;
            // Stops a pending outline/cloud refresh timed for the departing document from running
            // against the new one.
            _debounce.Stop();
            _active = target;
            ClearStatus();

            // The buffer is shared (the editor is one widget with a swapped document), so
            // attaching would reset IsDirty and raise a spurious changed event. Carry the
            // session's own dirty state through the load instead.
            var wasDirty = target.IsDirty;
            _editor.AttachBuffer(target.Buffer);
            // Restored after the attach because attaching the shared buffer would otherwise leave
            // the flag reflecting the attach, not the session.
            target.IsDirty = wasDirty;

            RestoreScrollOffset(target);
            // The sized range, find matches and vim state all describe the previous document's
            // text and are dropped before the new one is shown.
            ForgetSizedRange();
            _findBar.ResetMatches();
            _vim?.ResetForDocumentSwitch();
            UpdateVimIndicator();
            RefreshUndoRedoSensitivity();
            UpdateTitle();
            UpdateWordCount();
            if (_outlineColumn.GetVisible())
            {
                RebuildOutline();
            }

            // Reloads the visual pane from the newly attached buffer; it would otherwise keep
            // showing the departing document.
            StartVisual();
            PublishMcpDocument();
            Shell?.Search?.UpdateRoot(CurrentFilePath);
            _workspaceSidebar?.RefreshOpenHighlight();
            _vm.RefreshCloudState();
            SyncTabStrip();

            // The active tab is persisted, so switching is a session-state change.
            PersistSessionDocuments();
        }
        finally
        {
            _switchingSession = false;
        }
    }

    private void RestoreScrollOffset(DocumentSession session)
    {
        var offset = session.VerticalScrollOffset;
        _editor.VerticalScrollOffset = offset;

        // Applying the scroll too early is a no-op: the text frame has not been allocated, so
        // there is no adjustment range yet. Re-apply once the view has laid out. A remembered
        // zero needs no pass.
        if (offset <= 0)
        {
            return;
        }

        // Runs once about 30 ms later at idle priority; returning false removes the timeout after
        // that single pass.
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, 30, () =>
        {
            // Skipped when the user has switched again in the meantime, so a late pass never
            // scrolls another document to this offset.
            if (ReferenceEquals(_active, session))
            {
                _editor.VerticalScrollOffset = offset;
            }
            return false;
        });
    }

    // Switches to a document already open here, or — unless the active tab is a pristine
    // Untitled, which the opened file replaces — opens the new document in a tab of its own.
    private void PrepareSessionForOpen(string? path = null)
    {
        if (!string.IsNullOrEmpty(path))
        {
            // Compares full paths ordinally, so relative and absolute spellings of one file match,
            // but paths differing only in case count as different documents.
            var existing = _sessions.FirstOrDefault(s => !string.IsNullOrEmpty(s.FilePath)
                && string.Equals(System.IO.Path.GetFullPath(s.FilePath!), System.IO.Path.GetFullPath(path), StringComparison.Ordinal));
            if (existing != null)
            {
                SwitchTo(existing);
                return;
            }
        }

        // Returns without switching, so the current Untitled session is reused for the file being
        // opened.
        if (_active.IsPristineUntitled)
        {
            return; // the blank Untitled tab is replaced by the opened file
        }

        var fresh = NewSession();
        _sessions.Add(fresh);
        SwitchTo(fresh);
    }

    private async Task CloseSessionAsync(DocumentSession session)
    {
        // A hard block leaves every tab open, dirty or not.
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        if (!_sessions.Contains(session))
        {
            return;
        }

        // Dirty tabs ask before closing — including the last one, which then collapses
        // to a pristine Untitled rather than closing the window.
        if (session.IsDirty)
        {
            // Switching first makes the discard prompt refer to the active document, the one the
            // user is looking at.
            SwitchTo(session); // confirm against the document being discarded
            if (!await ConfirmDiscardIfDirtyAsync())
            {
                return;
            }
        }

        RemoveSession(session);
    }

    // Close everything but `keep` — one question per dirty tab, in tab order.
    private async Task CloseOtherSessionsAsync(DocumentSession keep)
    {
        // Iterates a snapshot because closing removes from _sessions during the loop.
        foreach (var session in _sessions.ToList())
        {
            if (ReferenceEquals(session, keep))
            {
                continue;
            }
            await CloseSessionAsync(session);
            // A session still present after the await means its close was refused, so the
            // remaining tabs stay open.
            if (_sessions.Contains(session))
            {
                // The user cancelled this one's discard prompt; stop the whole operation.
                return;
            }
        }
        // Only reached when every other tab closed; the kept tab becomes active even if it was not
        // before.
        SwitchTo(keep);
    }

    private void RemoveSession(DocumentSession session)
    {
        var index = _sessions.IndexOf(session);
        if (index < 0)
        {
            return;
        }

        _sessions.RemoveAt(index);
        // Detached before any switch so the editor no longer holds the removed session's buffer.
        _editor.ForgetBuffer(session.Buffer);
        // Drops the removed document's recovery data so it is not offered back on next launch.
        Recovery?.ClearDocument(session.Id);

        if (_sessions.Count == 0)
        {
            // The last tab collapses to a pristine Untitled — a window always has at least one.
            _sessions.Add(NewSession());
            // Secondary windows close once their last tab goes; the first window stays open with a
            // blank tab.
            if (!IsFirstWindow)
            {
                CloseSoon();
            }
        }

        if (ReferenceEquals(_active, session))
        {
            // Selects the tab that slid into the removed slot, or the new last tab when the
            // removed one was last: with 3 tabs, removing index 2 leaves 2 and clamps to index 1.
            var next = _sessions[Math.Clamp(index, 0, _sessions.Count - 1)];
            SwitchTo(next);
        }
        else
        {
            SyncTabStrip();
            // The active tab did not change, so SwitchTo is not called and the strip and saved tab
            // set are refreshed here instead.
            PersistSessionDocuments(); // the open-tab set changed
        }
    }

    private void SelectAdjacentTab(int delta)
    {
        // With zero or one tab there is nowhere to move.
        if (_sessions.Count < 2)
        {
            return;
        }

        var index = _sessions.IndexOf(_active);
        if (index < 0)
        {
            return;
        }

        // Folds a negative remainder back into range so stepping wraps both ways: with 4 tabs,
        // index 0 and delta -1 give (-1 % 4 + 4) % 4 = 3, the last tab.
        var next = ((index + delta) % _sessions.Count + _sessions.Count) % _sessions.Count;
        SwitchTo(_sessions[next]);
    }

    private void SelectTabByNumber(int number)
    {
        if (_sessions.Count == 0)
        {
            return;
        }

        // Ctrl+9 always selects the last tab, browser-style.
        var index = number >= 9 ? _sessions.Count - 1 : number - 1;
        if (index >= 0 && index < _sessions.Count)
        {
            SwitchTo(_sessions[index]);
        }
    }

    private void RenameActiveDocument()
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        // After the menu has closed and handed focus back, so the rename editor keeps it.
        Later(() => _tabStrip?.BeginRename(_active));
    }

    // The shared rename rules — sanitize plus a collision check against the folder's other
    // entries. Returns false when rejected, with the message shown.
    private bool CommitTabRename(DocumentSession session, string typed)
    {
        if (Shell?.IsHardBlocked == true)
        {
            // Returns true under a hard block so the rename editor closes with nothing changed.
            return true;
        }

        var outcome = DocumentRename.Sanitize(typed, session.DisplayName, SiblingNames(session), null);
        switch (outcome.Status)
        {
            case RenameStatus.Ok:
                break;
            case RenameStatus.Invalid:
                SetStatus(outcome.Message ?? "That name can't be used.", StatusKind.Notice);
                return false;
            // Any other status is accepted with nothing to do, so the rename editor closes without
            // touching the file.
            default:
                return true;
        }

        var newName = outcome.Name!;
        var oldPath = session.FilePath;

        string? newPath = null;
        if (string.IsNullOrEmpty(oldPath))
        {
            // An Untitled tab has no file, so only the displayed title changes.
            session.AssignedTitle = newName;
        }
        else
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(oldPath));
            // With no resolvable folder, the bare new name becomes the path.
            newPath = string.IsNullOrEmpty(dir) ? newName : System.IO.Path.Combine(dir, newName);
            try
            {
                // The file is moved before any session state changes; if the move fails, the
                // session keeps its old path.
                System.IO.File.Move(oldPath, newPath);
            }
            catch (Exception ex)
            {
                SetStatus($"Couldn't rename that document: {ex.Message}", StatusKind.Notice);
                return false;
            }
            session.FilePath = newPath;

            // Recents and the last-document setting follow the new name.
            if (Settings is { } settings)
            {
                settings.RenameRecentFile(oldPath, newPath, newName);
                // LastFilePath is only rewritten when it named this exact file.
                if (string.Equals(settings.LastFilePath, oldPath, StringComparison.Ordinal))
                {
                    settings.LastFilePath = newPath;
                }
                settings.Save();
                RefreshEveryRecentMenu();
            }
        }

        if (ReferenceEquals(session, _active))
        {
            UpdateTitle();
            Shell?.Search?.UpdateRoot(CurrentFilePath);
            PublishMcpDocument();
            _workspaceSidebar?.RefreshOpenHighlight();
        }
        SyncTabStrip();
        PersistSessionDocuments();
        SetStatus($"Renamed to {newName}", StatusKind.Notice);

        if (ReferenceEquals(session, _active))
        {
            // The active document goes through the view model's rename handling; a background tab
            // only has its cloud index entry re-keyed.
            _ = _vm.NoteDocumentRenamedAsync(oldPath, session.FilePath);
        }
        else if (!string.IsNullOrEmpty(oldPath))
        {
            _vm.CloudIndex?.Rekey(oldPath, session.FilePath);
        }

        return true;
    }

    private static IEnumerable<string>? SiblingNames(DocumentSession session)
    {
        if (string.IsNullOrEmpty(session.FilePath))
        {
            return null;
        }
        try
        {
            // Lists every entry in the folder, including directories and this file's own name; the
            // rename rules use the list to check for collisions.
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(session.FilePath));
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
            {
                return null;
            }
            var names = new List<string>();
            foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(dir))
            {
                var name = System.IO.Path.GetFileName(entry);
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }
            return names;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Snapshots the open tab set — every window's tabs, in window order — after any
    /// open/close/rename so the app can restore it wholesale on next launch. Path-less
    /// Untitled tabs carry their assigned title too.
    ///
    /// Saved to the shared first window, whichever window this is called from: settings load once
    /// there and every other window follows that copy, so a save on the settings window alone would
    /// fork a second store that nothing else reads.
    /// </summary>
    private void PersistSessionDocuments()
    {
        // Secondary windows pass the save to the first window, which owns the settings store.
        if (!IsFirstWindow)
        {
            FirstWindow.PersistSessionDocuments();
            return;
        }

        if (s_quitting || Settings is not { } settings)
        {
            // Mid-quit the async close handlers must not overwrite what the synchronous
            // shutdown just wrote.
            return;
        }

        var docs = new List<SessionDocument>();
        var windows = DocumentWindows;
        for (var windowIndex = 0; windowIndex < windows.Count; windowIndex++)
        {
            // The window index goes with each document so restore can regroup documents by window.
            docs.AddRange(SessionDocumentRules.ForDisk(windows[windowIndex]._sessions.Select(session =>
                (session.Id, session.FilePath, session.AssignedTitle, session.BufferFromEncryptedSource)), windowIndex));
        }

        // The app's selected window wins the selected slot, not whichever activated last: that one
        // may have closed while another window survived.
        var front = FrontWindow;
        settings.SessionDocuments = docs;
        // Null when the front window has no active session; restore then selects each window's
        // first tab.
        settings.SelectedSessionId = front._active?.Id;

        // Keep LastFilePath tracking the active document on disk too, so opening the active
        // document without relaunching (recents, sidebar) still surfaces it in recents.
        if (!string.IsNullOrEmpty(front.CurrentFilePath))
        {
            settings.LastFilePath = front.CurrentFilePath;
        }
        settings.Save();
    }

    /// <summary>
    /// Restores the saved open-tab set into this window, the selected tab active — or, when
    /// the documents were open in other windows last run, into windows of their own.
    /// Returns false when nothing could be restored (caller falls back to the single
    /// last-document path). Path-less tabs restore as pristine Untitled with their assigned
    /// title; file tabs are re-read from disk.
    /// </summary>
    private bool RestoreSessionDocuments(AppSettings settings)
    {
        var windows = SessionDocumentRules.ByWindow(settings.SessionDocuments);
        var restored = 0;
        var claimed = false;

        foreach (var documents in windows)
        {
            // The first window group that yields any document goes here; groups before it that
            // restore nothing are skipped, not given a window.
            if (!claimed)
            {
                // The first document's window is this one: it was the only window on launch, so
                // the app starts its run with exactly one.
                var inThisWindow = RestoredSessions(documents);
                if (inThisWindow.Count > 0)
                {
                    AdoptRestoredSessions(inThisWindow, settings.SelectedSessionId);
                    claimed = true;
                    restored += inThisWindow.Count;
                }
                continue;
            }

            // Opened before its documents are read; if none can be read, the empty window is
            // retired.
            var window = OpenDocumentWindow(false);
            var sessions = window.RestoredSessions(documents);
            if (sessions.Count == 0)
            {
                window.RetireUnusedWindow();
                continue;
            }
            window.AdoptRestoredSessions(sessions, settings.SelectedSessionId);
            window.Present();
            restored += sessions.Count;
        }

        if (!claimed)
        {
            return false;
        }

        // Bring the window that was showing the selected document — or, failing that, this
        // one — to the front.
        var bearer = DocumentWindows.FirstOrDefault(w => w._sessions.Any(s => string.Equals(s.Id, settings.SelectedSessionId, StringComparison.Ordinal))) ?? this;
        bearer.Present();
        bearer.BecomeFront();

        // Counts only documents actually reopened against the saved list, so any skipped file
        // shows the notice.
        if (restored < settings.SessionDocuments.Count)
        {
            SetStatus("Some documents from your last session couldn't be reopened — they may have been moved or deleted.", StatusKind.Notice);
        }
        return true;
    }

    /// <summary>
    /// Reopens one window's documents from disk, in order. A document that can no longer be read
    /// is left out — its file may have been moved or deleted since the last run.
    /// </summary>
    private List<DocumentSession> RestoredSessions(IEnumerable<SessionDocument> documents)
    {
        var sessions = new List<DocumentSession>();
        foreach (var doc in documents)
        {
            if (!string.IsNullOrEmpty(doc.Path))
            {
                // A missing or unreadable file is skipped and the rest of the window still
                // restores.
                if (!System.IO.File.Exists(doc.Path))
                {
                    continue;
                }
                string text;
                try
                {
                    text = System.IO.File.ReadAllText(doc.Path);
                }
                catch
                {
                    continue;
                }
                var session = NewSession(doc.Id);
                session.FilePath = doc.Path;
                session.BufferFromEncryptedSource = doc.EncryptedSource;
                MarkdownSourceEditor.SeedBuffer(session.Buffer, text);
                sessions.Add(session);
            }
            else if (!string.IsNullOrEmpty(doc.AssignedTitle))
            {
                var session = NewSession(doc.Id);
                session.AssignedTitle = doc.AssignedTitle;
                sessions.Add(session);
            }
        }
        return sessions;
    }

    /// <summary>
    /// Puts a restored session set into an empty window. The window's one blank Untitled tab is
    /// retired exactly as a fresh window's is — its buffer is the editor's native buffer, and left
    /// attached it would outlive the window as a second editor that recovery, dirty state and the
    /// tab strip no longer follow.
    /// </summary>
    private void AdoptRestoredSessions(List<DocumentSession> restored, string? selectedId)
    {
        var retired = _active;
        _sessions.Clear();
        _sessions.AddRange(restored);
        // Falls back to the first restored tab when the saved selection is not in this window;
        // callers pass only non-empty lists, so restored[0] exists.
        _active = restored.FirstOrDefault(s => string.Equals(s.Id, selectedId, StringComparison.Ordinal)) ?? restored[0];
        // The blank tab's buffer is forgotten before the chosen one is attached, so the editor
        // never holds two documents.
        _editor.ForgetBuffer(retired.Buffer);
        _editor.AttachBuffer(_active.Buffer);
        // Loading the buffer counts as an edit; a reopened document starts clean.
        _active.IsDirty = false;
        Shell?.Search?.UpdateRoot(_active.FilePath);
        SyncTabStrip();
        UpdateTitle();
        UpdateWordCount();
        StartVisual();
    }

    private void WireEditorBehaviors()
    {
        _findBar.GetText = () => _editor.Text ?? string.Empty;
        _findBar.SetText = text =>
        {
            // Replacements rewrite the whole document, which would forget where the reader was.
            var caret = _editor.CaretIndex;
            _editor.ReplaceDocument(text);
            // Clamped because the replacement may be shorter than the old caret position.
            _editor.CaretIndex = Math.Min(caret, (_editor.Text ?? string.Empty).Length);
        };
        _findBar.SelectRange = (start, length) =>
        {
            var len = _editor.Text?.Length ?? 0;
            var s = Math.Clamp(start, 0, len);
            // The end is clamped to at least the start, so a negative length selects nothing
            // instead of reversing the range.
            var e = Math.Clamp(start + length, s, len);
            _editor.Select(s, e);
        };
        _findBar.CloseRequested += (_, _) => FocusDocument();

        _editor.UndoStateChanged += RefreshUndoRedoSensitivity;
        RefreshUndoRedoSensitivity();

        _debounce.Interval = TimeSpan.FromMilliseconds(250);
        // Each keystroke restarts the 250 ms timer, so the outline and cloud state refresh only
        // after typing pauses.
        _debounce.Tick += () =>
        {
            _debounce.Stop();
            if (_outlineColumn.GetVisible())
            {
                RebuildOutline();
            }
            _vm.RefreshCloudState();
        };

        _editor.TextChanged += (_, _) =>
        {
            IsDirty = true;
            UpdateTitle();
            UpdateWordCount();
            QueueVisualSync();
            _debounce.Stop();
            _debounce.Start();
        };
        // A whole-document reset reloads the visual pane instead of going through the
        // per-keystroke sync.
        _editor.TextReset += (_, _) => StartVisual();

        // The visual surface: each committed visual edit rides the one edit path as a single
        // replacement.
        _visual.TextChanged += OnVisualTextChanged;
        _visual.FocusChanged += (focused) =>
        {
            if (focused)
            {
                _visualHasCaret = true; // a click or Tab into the visual half retargets the toolbar
            }
            RefreshUndoRedoSensitivity();
        };
        _visual.UndoStateChanged += RefreshUndoRedoSensitivity;

        // A visual link click goes through the same link handling as any other open.
        _visual.LinkActivated += (href, _) => OpenVisualLink(href);

        // Scroll sync ownership: each document notifies its own scrolling and the
        // partner follows.
        _editor.TopLineChanged += (line, fraction) =>
        {
            // Each direction checks the gate, so outside split mode, or with sync turned off,
            // neither pane moves the other.
            if (ScrollSyncActive)
            {
                _visual.ScrollToTopLine(line, fraction);
            }
        };
        _visual.TopLineChanged += (line, fraction) =>
        {
            if (ScrollSyncActive)
            {
                _editor.ScrollToTopLine(line, fraction);
            }
        };

        // Once the visual surface is ready, align it with the Markdown half.
        _visual.Ready += AlignVisualWithMarkdown;

        VisualEditorView.Log = (level, message) =>
            DiagnosticLogBuffer.Shared.Add(level, "visual", message, null);

        // Receiving focus in the Markdown half moves the caret there, so the next
        // undo/redo/cut/paste belongs to it.
        var focusWatcher = global::Gtk.EventControllerFocus.New();
        focusWatcher.OnEnter += (_, _) =>
        {
            _visualHasCaret = false;
            RefreshUndoRedoSensitivity();
        };
        _editor.TextView.AddController(focusWatcher);

        // The vim layer: one key-handling engine over the same editor; a single key falls
        // through to the editor's own bindings unchanged while vim is off.
        _vim = new VimModeController(_editor, () => _ = FileSaveAsync(), () => Close());
        _vim.StatusChanged += UpdateVimIndicator;
        _editor.AddCaptureKeyHandler(Editor_CaptureKey);
    }

    /// <summary>
    /// Mirrors the shell's read-only state into the editor and the visual surface. Called on every
    /// shell change so a hard block set at any moment — including before the editor first appears —
    /// reaches both views, which refuse user edits but keep selection and scrolling.
    /// </summary>
    private void UpdateEditorReadOnly()
    {
        _editor.IsReadOnly = _vm.IsHardBlocked;
        _visual.SetReadOnly(_vm.IsHardBlocked);
    }

    private async void OnEditorRevealed()
    {
        // Runs its body only once; repeated reveals skip straight to applying settings and
        // refreshing state.
        SeedEditorOnce();
        if (_welcomeDocumentPending)
        {
            _welcomeDocumentPending = false;
            PlaceWelcomeDocument();
        }
        ApplyFontSize(Settings?.EditorFontSize ?? 14, false);
        ApplyAppearance(Settings?.AppearanceMode ?? "Auto");
        RefreshRecentMenu();
        UpdateWordCount();
        EnsureRecovery();

        // Recovery is offered after the seed, so a restored file never collides with recovery
        // assuming it owned the fresh Untitled buffer. Guarded: recovery must run exactly once
        // however often the editor is revealed.
        _recoveryOfferTask ??= MaybeOfferRecoveryAsync();
        await _recoveryOfferTask;
        _recovery?.Start();
        ApplyViewMode(Settings?.ViewMode ?? "split");
        RefreshVimEnabled();
        _editor.EnableSyntaxHighlighting(() => Settings?.SyntaxHighlightEnabled ?? true);
        _editor.RefreshHighlighting();

        if (!_themeSubscribed && Shell?.Theme is { } themeService)
        {
            themeService.Changed += OnThemeChanged;
            _themeSubscribed = true;
        }

        // The preview mirrored an empty buffer until the seed ran; now the real
        // document's styling can reach it.
        if (_previewReady)
        {
            RestyleVisual();
        }

        _editorReady = true;
        // Files queued for opening before the editor was ready are opened only now.
        await OpenPendingAsync();
    }

    private async Task OpenPendingAsync()
    {
        // Serialized: winning an external-open race can complete editorReady twice,
        // and concurrent drains would interleave awaited opens out of order.
        if (_openingPending)
        {
            return;
        }
        _openingPending = true;
        try
        {
            // Conditions are checked again before each take, so a block or screen change during an
            // awaited open stops the loop and leaves the rest queued.
            while (PendingOpens.CanOpenNow(_editorReady, _vm.Screen == ShellScreen.Editor, _vm.IsHardBlocked, _vm.IsGuidedRunActive)
                && _pendingOpens.TryTake(out var path))
            {
                await HandleActivationArgAsync(path!);
            }
        }
        finally
        {
            _openingPending = false;
        }
    }

    private void OnThemeChanged()
    {
        // Theme changed live — re-tint all theme-derived colours. Posted because Changed can
        // fire off the UI thread and every line below is a Gtk call.
        TalviDex.UiDispatcher.Post(() =>
        {
            if (_previewReady)
            {
                RestyleVisual();
            }
        });
    }

    private void SeedEditorOnce()
    {
        if (_editorSeeded)
        {
            return;
        }
        _editorSeeded = true;
        var settings = Settings;
        // The first window comes back at the size it was last left at.
        if (IsFirstWindow && settings is { WindowWidth: > 0, WindowHeight: > 0 }) SetDefaultSize(settings.WindowWidth, settings.WindowHeight);

        // Seeding only happens into an empty editor, so existing text is never overwritten.
        if (string.IsNullOrEmpty(_editor.Text))
        {
            // Dev/QA seam: seed a real document from $MARKDLY_SEED_FILE before the
            // editor is revealed, so the live visual surface can be staged without
            // a typed paste.
            var seedFile = Environment.GetEnvironmentVariable("MARKDLY_SEED_FILE");
            if (!string.IsNullOrWhiteSpace(seedFile) && System.IO.File.Exists(seedFile))
            {
                try
                {
                    _editor.Text = System.IO.File.ReadAllText(seedFile);
                }
                catch
                {
                }
            }
            // A saved multi-tab session, when enabled and still on disk, takes precedence
            // over reopening only the last document.
            else if (settings is null || !settings.RestoreSession || settings.SessionDocuments.Count == 0 || !RestoreSessionDocuments(settings))
            {
                if (settings != null && settings.RestoreSession &&
                    !string.IsNullOrEmpty(settings.LastFilePath) &&
                    System.IO.File.Exists(settings.LastFilePath))
                {
                    try
                    {
                        _editor.Text = System.IO.File.ReadAllText(settings.LastFilePath);
                        CurrentFilePath = settings.LastFilePath;
                        IsDirty = false;
                        Shell?.Search?.UpdateRoot(settings.LastFilePath);
                    }
                    catch (Exception ex)
                    {
                        // Restore is best-effort: fall back to a blank Untitled rather than
                        // leaving the editor claiming to be the missing file.
                        _editor.Text = "";
                        CurrentFilePath = null;
                        SetStatus($"Couldn't reopen your last document: {ex.Message}", StatusKind.Notice);
                    }
                }
                else if (settings != null && settings.RestoreSession &&
                         !string.IsNullOrEmpty(settings.LastFilePath))
                {
                    // The last document moved or was deleted — don't leave the reader guessing
                    // why their work didn't come back.
                    SetStatus("Couldn't reopen your last document — it may have been moved or deleted.", StatusKind.Notice);
                }
            }
        }

        // A blank pristine Untitled gets the welcome document. A restored session and a
        // last-document reopen are the user's paper already and are left alone.
        if (_active.IsPristineUntitled && string.IsNullOrWhiteSpace(_editor.Text))
        {
            SeedWelcome(settings);
        }

        // Everything loaded during seeding counts as unedited.
        IsDirty = false;
        UpdateTitle();
        SyncTabStrip();
        PublishMcpDocument();
        _vm.RefreshCloudState();

        ApplyViewMode(settings?.ViewMode ?? "split");
        RealizePreview();
    }

    private void SeedWelcome(AppSettings? settings)
    {
        _editor.Text = LoadWelcome();
        if (settings != null)
        {
            settings.HasSeenWelcome = true;
            settings.Save();
        }
        Analytics?.Track("welcome_doc_shown", null);
    }

    // Asked for before the editor is seeded, the welcome document waits for the first reveal.
    private void ShowWelcomeDocument()
    {
        if (!_editorSeeded)
        {
            _welcomeDocumentPending = true;
            return;
        }
        PlaceWelcomeDocument();
    }

    // Shows the welcome document: left alone when already on screen, switched to when another
    // tab holds it, and otherwise placed in the current blank tab or a new one.
    private void PlaceWelcomeDocument()
    {
        var welcome = LoadWelcome();
        var texts = new List<string>(_sessions.Count);
        foreach (var session in _sessions)
        {
            // The active session's text is taken from the live editor, the others from their own
            // buffers.
            texts.Add(ReferenceEquals(session, _active) ? _editor.Text : TextOf(session));
        }

        var plan = WelcomeDocumentPlacement.For(welcome, _editor.Text, _active.IsPristineUntitled, texts, _sessions.IndexOf(_active));
        switch (plan.Action)
        {
            case WelcomeDocumentAction.AlreadyShowing:
                return;
            case WelcomeDocumentAction.SwitchToTab:
                SwitchTo(_sessions[plan.TabIndex]);
                _vm.NoteWelcomeDocumentShown();
                return;
            case WelcomeDocumentAction.OpenNewTab:
                var fresh = NewSession();
                _sessions.Add(fresh);
                SwitchTo(fresh);
                break;
        }

        SeedWelcome(Settings);
        IsDirty = false;
        UpdateTitle();
        SyncTabStrip();
        PublishMcpDocument();
        _vm.NoteWelcomeDocumentShown();
        if (string.Equals(_guidedStepOnScreen, MarkdlyExperience.BoldStepId, StringComparison.Ordinal))
        {
            SelectBoldDemoWord();
        }
    }

    private static string TextOf(DocumentSession session)
    {
        try
        {
            return session.Buffer.Text ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private void RealizePreview()
    {
        try
        {
            // Set before StartVisual, whose first check needs the flag; if the start throws, the
            // flag stays set and only a status notice is shown.
            _previewReady = true;
            StartVisual();
        }
        catch (Exception)
        {
            SetStatus("Visual is unavailable on this system.", StatusKind.Notice);
        }
    }

    private void StartVisual()
    {
        if (!_previewReady)
        {
            return;
        }
        _visualStale = false;
        _visual.DocumentFolder = DocumentFolder();
        _visual.SetReadOnly(_vm.IsHardBlocked);
        _visual.Start(_editor.Text ?? string.Empty);
        // A load collapses the host undo stack to its origin entry: the toolbar must not keep
        // offering Undo/Redo for a stack that no longer exists.
        RefreshUndoRedoSensitivity();
    }

    /// <summary>
    /// Typing is coalesced into one visual sync per main-loop pass, queued on the single-threaded
    /// GLib main loop, never off-thread.
    /// </summary>
    private void QueueVisualSync()
    {
        if (!_previewReady || _visualSyncQueued)
        {
            return;
        }
        _visualSyncQueued = true;
        // At most one idle callback is pending; further keystrokes before it runs are folded into
        // that one sync.
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            _visualSyncQueued = false;
            SyncVisual();
            return false;
        });
    }

    private void SyncVisual()
    {
        if (!_previewReady)
        {
            return;
        }
        if (!VisualShowing)
        {
            // Marks the visual pane stale instead of pushing text to a hidden pane.
            _visualStale = true; // Visual pane shows again later — sync then
            return;
        }
        _visualStale = false;
        _visual.SetText(_editor.Text ?? string.Empty);
    }

    /// <summary>
    /// Commits a visual edit back into the master text buffer. The host sends full text, so the
    /// change is diffed to its minimal replacement — the whole buffer is never rewritten, so
    /// undo history and caret survive. It rides the editor's own edit path (pipelines, syntax
    /// paint and the dirty tracking there all fire as for typed text), with list renumbering
    /// suspended because the visual surface owns the structure.
    /// </summary>
    private void OnVisualTextChanged(string text)
    {
        // The host already blocks its own edits, so this is a defensive guard — and it must
        // live here, not on the flag: the edit path underneath (ReplaceRange) is unconditional.
        if (_vm.IsHardBlocked)
        {
            return;
        }

        // Identical text gives no splice, so an echo of our own sync writes nothing.
        if (Markdly.Services.Editor.TextSplice.Between(_editor.Text ?? string.Empty, text) is not { } delta)
        {
            return;
        }

        // The using scope restores list renumbering once the replacement returns.
        using var _ = _editor.WithoutListRenumbering(); // the visual surface owns the structure
        _editor.ReplaceRange(delta.Start, delta.RemovedLength, delta.Inserted);
    }

    /// <summary>
    /// One proportional alignment for a freshly started document. The native host scrolls each
    /// document independently, so first paint would otherwise start the two panes from unrelated
    /// offsets and the synchronized-scroll ownership rule would keep them unrelated. Aligned at
    /// idle because the reported layout metrics arrive after the load.
    /// </summary>
    private void AlignVisualWithMarkdown()
    {
        if (!ScrollSyncActive)
        {
            return;
        }
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            if (ScrollSyncActive)
            {
                var (line, fraction) = _editor.TopLine;
                _visual.ScrollToTopLine(line, fraction);
            }
            return false;
        });
    }

    /// <summary>Both surfaces stay on screen — the dual editor's defining state.</summary>
    private bool ScrollSyncActive => _viewMode == "split" && _previewReady && (Settings?.ScrollSync ?? true);

    private bool VisualShowing => _viewMode != "editor";

    /// <summary>Which half is the live edit target: the visual half holds the caret, or the user committed to it.</summary>
    private bool VisualIsTarget => _viewMode == "preview" || (_viewMode == "split" && _visualHasCaret);

    /// <summary>Focus follows the live half, in every mode (split retargets by content).</summary>
    private void FocusDocument()
    {
        if (VisualIsTarget)
        {
            _visual.Focus();
        }
        else
        {
            _editor.Focus();
        }
    }

    private object VisualTheme()
    {
        // The tokens follow the selected theme and whether the appearance is light.
        return Markdly.Services.Editor.VisualEditorTheme.Tokens(Shell?.Theme?.SelectedTheme ?? default, MarkdlyChromeTheme.IsLight(_appearance));
    }

    /// <summary>The open file's folder — the base for local image resolution; null for an Untitled draft.</summary>
    private string? DocumentFolder()
    {
        try
        {
            return string.IsNullOrEmpty(CurrentFilePath)
                ? null
                : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(CurrentFilePath));
        }
        catch
        {
            return null;
        }
    }

    private void OpenVisualLink(string href)
    {
        // Web and mail links open through the platform launcher; local markdown opens in
        // place. Any other scheme stays inert.
        if (System.Uri.TryCreate(href, UriKind.Absolute, out var url) && !url.IsFile)
        {
            if (url.Scheme is "http" or "https" or "mailto")
            {
                PlatformLauncher.OpenUrl(url.AbsoluteUri);
            }
            return;
        }

        // Relative target: resolved against the document's folder.
        var localTarget = href;
        var fragment = localTarget.IndexOf('#');
        if (fragment >= 0)
        {
            // Only the path part opens; the anchor is dropped, and a link that is only an anchor
            // stops at the empty check below.
            localTarget = localTarget[..fragment]; // anchors are later scroll work
        }
        if (string.IsNullOrEmpty(localTarget))
        {
            return;
        }
        try
        {
            if (localTarget.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                localTarget = new System.Uri(localTarget).LocalPath;
            }
            else
            {
                localTarget = Uri.UnescapeDataString(localTarget);
            }
            var folder = DocumentFolder();
            var candidate = System.IO.Path.IsPathRooted(localTarget)
                ? localTarget
                : folder is null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, localTarget));

            // Only real markdown files open in place; anything else (scripts, binaries, HTML)
            // stays inert rather than firing a system handler.
            var ext = System.IO.Path.GetExtension(candidate ?? string.Empty).ToLowerInvariant();
            if (candidate != null && System.IO.File.Exists(candidate) &&
                ext is ".md" or ".markdown" or ".mdown" or ".mkdn" or ".mkd" or ".mdx" or ".txt")
            {
                OpenPathAsync(candidate, "link");
            }
        }
        catch
        {
            // a malformed link stays inert
        }
    }

    private void RestyleVisual()
    {
        if (!_previewReady)
        {
            return;
        }
        _visual.SetTheme(VisualTheme());
        // A zero or negative editor size falls back to 14.
        _visual.SetFontSize(_editor.FontSize <= 0 ? 14 : _editor.FontSize);
    }

    private Task FileNew() => FileNew(asTab: false);

    // File ▸ New opens a tab, or a new window when the placement setting asks for one —
    // unless a tab was asked for explicitly.
    private Task FileNew(bool asTab)
    {
        if (Shell?.IsHardBlocked == true)
        {
            return Task.CompletedTask;
        }

        // An explicit tab request skips the placement setting.
        if (!asTab && DocumentLandings.ForNew(Placement, KeepsOneWindow) == DocumentLanding.NewWindow)
        {
            OpenDocumentWindow(true).FocusDocument();
            return Task.CompletedTask;
        }

        var session = NewSession();
        _sessions.Add(session);
        SwitchTo(session);
        UpdateTitle();
        PublishMcpDocument();
        return Task.CompletedTask;
    }

    private async Task FileOpenAsync()
    {
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Open Markdown file");
        dialog.SetFilters(BuildOpenFilters());

        Gio.File? file;
        try
        {
            // The dialog reports cancellation by throwing, so any exception here is treated as a
            // cancel.
            file = await dialog.OpenAsync(this);
        }
        catch
        {
            return; // cancelled
        }
        var path = file?.GetPath();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        await OpenPathAsync(path, "file_open");
    }

    private static Gio.ListStore BuildOpenFilters()
    {
        var store = Gio.ListStore.New(global::Gtk.FileFilter.GetGType());

        var markdown = global::Gtk.FileFilter.New();
        markdown.Name = "Markdown";
        foreach (var pattern in new[] { "*.md", "*.markdown", "*.mdown", "*.mkd", "*.mkdn", "*.txt", "*.mrkds", "*.enc" })
            markdown.AddPattern(pattern);
        store.Append(markdown);

        var encrypted = global::Gtk.FileFilter.New();
        encrypted.Name = "Encrypted Markdly";
        encrypted.AddPattern("*.mrkds");
        encrypted.AddPattern("*.enc"); // compatibility only
        store.Append(encrypted);

        var all = global::Gtk.FileFilter.New();
        all.Name = "All files";
        all.AddPattern("*");
        store.Append(all);

        return store;
    }

    private static Gio.ListStore BuildSaveFilters(string typeName, params string[] patterns)
    {
        var store = Gio.ListStore.New(global::Gtk.FileFilter.GetGType());

        var named = global::Gtk.FileFilter.New();
        named.Name = typeName;
        foreach (var pattern in patterns)
            named.AddPattern(pattern);
        store.Append(named);

        var all = global::Gtk.FileFilter.New();
        all.Name = "All files";
        all.AddPattern("*");
        store.Append(all);

        return store;
    }
}
