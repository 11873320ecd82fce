using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Markdly.Gtk;
using Markdly.Models;
using Markdly.Services;
using Markdly.ViewModels;
using Markdly.Views.Editor;

namespace Markdly.Views;

/// <summary>
/// A Markdly document window: the source and visual editors, the document tabs,
/// the outline sidebar, find, formatting, text size, appearance, the recent menu,
/// and the close and crash-recovery handling.
/// </summary>
public sealed partial class MainWindow : global::Gtk.ApplicationWindow, IReviewDocumentWindow
{
    // ── Workspace search / quick open jump ──────────────────────────────────────
    // The file may be the open one or another window's (the host opens it);
    // the caret then moves to the start of the matching line.
    private async Task JumpToFileLineAsync(string path, int lineNumber)
    {
        try
        {
            if (!string.Equals(path, CurrentFilePath, StringComparison.Ordinal))
            {
                await OpenPathAsync(path, "workspace_search");
                var holder = WindowHolding(path);
                if (holder != null && holder != this)
                {
                    // The other window repeats the whole jump against its own editor text, so the
                    // offset is computed from the buffer that actually holds the file.
                    await holder.JumpToFileLineAsync(path, lineNumber);
                    return;
                }
                // After the open, the path may not be current here: the open can be blocked, can
                // fail, or can hand the file to another window, which then does the jump itself.
                if (!string.Equals(path, CurrentFilePath, StringComparison.Ordinal)) return; // open blocked/failed
            }
            var text = _editor.Text ?? string.Empty;
            int offset = 0;
            // Lines are 1-based and counted by '\n' only; a line number past the end stops at the
            // start of the last line, and zero or below leaves the caret at offset 0.
            for (int l = 1; l < lineNumber && offset < text.Length; l++)
            {
                int nl = text.IndexOf('\n', offset);
                if (nl < 0) break;
                offset = nl + 1;
            }
            _editor.Focus();
            // Setting the caret index collapses any selection; the clamp covers a text that ends
            // without a newline.
            _editor.CaretIndex = Math.Min(offset, text.Length); // caret, not selection
            SetStatus($"Jumped to {Path.GetFileName(path)}:{lineNumber}");
        }
        catch (Exception ex)
        {
            SetStatus("Couldn't open that result: " + ex.Message);
        }
    }

    /// <summary>Window-level shortcuts: full screen, tab switching, file commands, find, and formatting.</summary>
    private bool OnWindowKeyPressed(global::Gtk.EventControllerKey sender, global::Gtk.EventControllerKey.KeyPressedSignalArgs args)
    {
        // Returning false lets the key reach the focused widget, so shortcuts never act on a
        // document the user can't see.
        if (Shell?.IsEditor != true) return false;   // the accelerators hide with the editor screen
        if (Shell.IsHardBlocked) return false;        // a lock screen is up: no commands reach the document
        var key = args.Keyval;
        var state = args.State;
        bool ctrl = (state & Gdk.ModifierType.ControlMask) != 0;
        bool shift = (state & Gdk.ModifierType.ShiftMask) != 0;
        bool alt = (state & Gdk.ModifierType.AltMask) != 0;

        // F11 toggles full screen; Escape leaves it.
        if (key == 0xFFC8) { ToggleFullScreen(); return true; }                    // F11
        // Escape is only taken while full screen; otherwise it falls through to the editor or find
        // bar.
        if (_isFullScreen && key == 0xFF1B) { ToggleFullScreen(); return true; }   // Escape

        if (!ctrl) return false;

        // ctrl+Tab / ctrl+shift+Tab cycle the open documents and ctrl+1…9 pick one —
        // skipped while an inline tab title is being edited.
        if (_tabStrip?.IsEditing != true)
        {
            // Shift+Tab arrives as ISO_Left_Tab on many layouts, so that keyval is checked
            // alongside plain Tab and keypad Tab.
            if (key == 0xFF09 || key == 0xFE20 || key == 0xFF89) // Tab, ISO_Left_Tab, KP_Tab
            {
                SelectAdjacentTab(shift ? -1 : 1);
                return true;
            }
            // '1'..'9' map to tab numbers 1..9, e.g. ctrl+3 gives (key - '1') + 1 = 3; the keypad
            // digits are mapped the same way from KP_1.
            if (key >= '1' && key <= '9') { SelectTabByNumber((int)(key - '1') + 1); return true; }
            if (key >= 0xFFB1 && key <= 0xFFB9) { SelectTabByNumber((int)(key - 0xFFB1) + 1); return true; } // KP_1…KP_9
        }

        // Lowercasing the keyval makes ctrl+shift+S report 's', so shift is read from the state
        // mask rather than from the letter case.
        var sym = Gdk.Functions.KeyvalToLower(key);
        // Ctrl+W is held back while a tab title is being edited so the inline rename isn't cut off
        // by closing the tab.
        if (sym == 'w' && _tabStrip?.IsEditing != true) { CloseSessionAsync(_active); return true; }
        if (alt && (key == '0' || key == 0xFFB0)) { ToggleSidebar(); return true; } // 0 or KP_0
        if (sym == 'c')
        {
            if (alt) { CopyHtmlSource(); return true; }
            if (shift)
            {
                Analytics?.Track("copy_rich_text", new Dictionary<string, object> { ["source"] = "shortcut" });
                CopyRichAsync();
                return true;
            }
            // Plain ctrl+C returns false so the focused editor performs its own copy.
            return false;
        }
        if (sym == 's')
        {
            if (shift) FileSaveAsAsync();
            else FileSaveAsync();
            return true;
        }
        if (sym == 'n') { FileNew(); return true; }
        if (sym == 'o') { FileOpenAsync(); return true; }
        if (sym == 'e') { ExportAsync(); return true; }
        if (sym == 'p') { OpenQuickOpenAsync(); return true; }
        if (sym == 'f')
        {
            if (shift) OpenWorkspaceSearchAsync();
            else ShowFind(false);
            return true;
        }
        if (sym == 'h') { ShowFind(true); return true; }
        if (sym == 'b') { ApplyFormat(MarkdownFormatAction.Bold); return true; }
        if (sym == 'i') { ApplyFormat(MarkdownFormatAction.Italic); return true; }
        if (sym == 'k') { ApplyFormat(MarkdownFormatAction.Link); return true; }
        // Compared against the raw keyval because backslash has no case to lower.
        if (key == '\\') { ApplyViewMode("split"); return true; }

        return false;
    }

    /// <summary>
    /// Find / Find and Replace: the bar opens prefilled from a single-line
    /// selection; a selection spanning lines opens with the field empty.
    /// </summary>
    private void ShowFind(bool replace)
    {
        if (Shell?.IsHardBlocked ?? false) return;
        if (VisualIsTarget)
        {
            // The visual editor reports its own start and end; an empty or out-of-range selection
            // leaves the prefill null.
            var (start, end) = _visual.Selection;
            var text = _visual.Text;
            string single = null;
            if (end > start && end <= text.Length)
                single = text.Substring(start, end - start);
            // The find field holds a single line, so a multi-line selection would not round-trip
            // into it.
            if (single != null && single.Contains('\n')) single = null;
            _visual.Find(single);
            return;
        }
        // Selection start and end may come in either order depending on drag direction, so they
        // are normalized before slicing.
        int a = Math.Min(_editor.SelectionStart, _editor.SelectionEnd);
        int b = Math.Max(_editor.SelectionStart, _editor.SelectionEnd);
        string selected = b > a && _editor.Text is { } t && b <= t.Length
            ? t.Substring(a, b - a) : null;
        // Line-only prefill: a selection spanning lines opens with the field empty.
        if (selected != null && selected.Contains('\n')) selected = null;
        _findBar.Show(replace, selected);
    }

    /// <summary>
    /// The window's close request: other windows close on their own; the first
    /// window steps aside, asks about unsaved changes, or finishes the quit.
    /// </summary>
    private bool OnWindowCloseRequest(global::Gtk.Window sender, EventArgs args)
    {
        // Only the first window carries the quit logic; any other window's close is decided
        // separately.
        if (!IsFirstWindow)
        {
            return AnotherWindowCloseRequested();
        }
        var action = FirstWindowClose.Decide(
            _allowClose || s_quitting,
            _vm.Screen == ShellScreen.Editor,
            _vm.Screen == ShellScreen.Settings,
            AnyOtherWindowShowing,
            AllSessions.Any(s => s.IsDirty),
            _vm.IsHardBlocked);
        switch (action)
        {
            case FirstWindowCloseAction.StepAside:
            case FirstWindowCloseAction.LeaveSettingsThenStepAside:
                // If leaving Settings is refused, the break falls through to finalizing and lets
                // the close proceed.
                if (action == FirstWindowCloseAction.LeaveSettingsThenStepAside
                    && !_vm.ReturnToEditorForClose())
                    break;
                // The flag keeps repeated close requests from queuing more than one step-aside.
                if (!_closingWindowOnly)
                {
                    _closingWindowOnly = true;
                    // Deferred so the step-aside runs after this close signal handler has returned
                    // true.
                    Later(() => StepAsideAsync());
                }
                return true;
            case FirstWindowCloseAction.Ask:
                HandleCloseWithPromptAsync();
                return true;
            case FirstWindowCloseAction.BackToEditorThenAsk:
                if (_vm.ReturnToEditorForClose())
                {
                    // The close is re-requested later, once the editor screen is back, so the
                    // decision runs again with the editor showing.
                    Later(this.Close);
                    return true;
                }
                break;
        }
        // Reached only when the window is really closing; returning false lets GTK destroy it.
        FinalizeCloseState();
        return false;
    }

    /// <summary>Ask about each dirty document across every window (a dirty hidden tab gets raised first), then close everything straight through.</summary>
    private async Task HandleCloseWithPromptAsync()
    {
        foreach (var window in DocumentWindows)
        {
            // A copy of the session list is walked because saving or raising a tab may change the
            // window's sessions.
            foreach (var session in window._sessions.ToList())
            {
                if (!session.IsDirty) continue;
                window.BringIntoView(session);
                // A single Cancel aborts the whole quit; documents already saved stay saved.
                if (!await window.ConfirmDiscardIfDirtyAsync()) return;
            }
        }
        // Every unsaved document has been answered for.
        _unsavedAnswered = true;
        _allowClose = true;
        FinalizeCloseState();
        Close();
    }

    /// <summary>Settings save, the recovery archive decision, service shutdown, and the window sweep.</summary>
    private void FinalizeCloseState()
    {
        Settings?.Save();
        var recovery = _recovery;
        if (recovery != null)
        {
            // With dirty documents left and no answer given, a final snapshot is taken instead of
            // clearing, so the next launch can offer them.
            if (FirstWindowClose.Recovery(AllSessions.Any(s => s.IsDirty), _unsavedAnswered) == RecoveryOnQuit.Clear)
                recovery.Clear();
            else if (recovery.IsStarted)
                recovery.SnapshotForQuit();
        }
        _recovery?.Stop();
        McpIntegrationService.ClearOpenDocument();
        // Only the first window sweeps the others, since it owns the quit.
        if (IsFirstWindow) CloseEveryOtherWindow();
    }

    private async Task<bool> ConfirmDiscardIfDirtyAsync()
    {
        if (!IsDirty) return true;
        var session = _active;
        // The session is captured before saving so the result reflects that document even if the
        // active tab changes during the dialog.
        var detail = session.BufferFromEncryptedSource
            ? "Unlocked documents aren't kept after you close them. To keep your changes encrypted, choose Cancel and use Encrypt Document." : null;
        // Primary saves, Secondary discards, anything else cancels.
        switch (await ConfirmDialog.DiscardPrompt(this, detail))
        {
            case ConfirmResult.Primary:
                await FileSaveAsync();
                // A cancelled or failed save leaves the session dirty, which counts as not
                // discarded.
                return !session.IsDirty;
            case ConfirmResult.Secondary:
                return true;
            default:
                return false;
        }
    }

    // ── Crash recovery ──────────────────────────────────────────────────────────

    /// <summary>
    /// The snapshot archive is owned by the first window only — one process,
    /// one archive.
    /// </summary>
    private void EnsureRecovery()
    {
        if (!IsFirstWindow) return;
        if (_recovery == null)
            _recovery = new RecoveryService(() => AllSessions.Select(s =>
                new RecoveryDocument(s.Id,
                    s.IsDirty && !s.BufferFromEncryptedSource ? s.Buffer.Text ?? string.Empty : string.Empty,
                    s.FilePath, s.IsDirty, s.BufferFromEncryptedSource)).ToList(), null);
    }

    /// <summary>The launch-time offer, once per process: restore the archived documents, or clear them.</summary>
    private async Task MaybeOfferRecoveryAsync()
    {
        // Set before any await so a second caller during the prompt can't offer recovery twice.
        if (_recoveryOffered) return;
        _recoveryOffered = true;
        var recovery = _recovery;
        // Only the first window holds the archive.
        if (recovery == null) return;
        var pending = recovery.ReadRecovered();
        var unlockedMarkers = recovery.UnlockedMarkerReasons();
        // Nothing archived and no encrypted markers means a clean previous exit.
        if (pending.Count == 0 && unlockedMarkers.Count == 0) return;

        // An unplanned exit sends a diagnostics report before the prompt.
        if (pending.Any(d => !RecoveryService.IsDeliberate(d.Reason))
            || unlockedMarkers.Any(reason => !RecoveryService.IsDeliberate(reason)))
            Shell?.Diagnostics?.UploadAutoAsync("crash_recovery");

        // Only encrypted markers exist: there is nothing to restore, so the user is told and the
        // archive cleared.
        if (pending.Count == 0)
        {
            var detail = UnlockedDocuments.NotRecoveredMessage(unlockedMarkers.Count);
            await ConfirmDialog.Notice(this, "Unsaved changes couldn't be recovered", detail);
            recovery.Clear();
            return;
        }
        // Unlocked encrypted documents aren't recovered; the prompt says so.
        var unlockedNote = unlockedMarkers.Count > 0
            ? UnlockedDocuments.RecoveryPromptDetail(unlockedMarkers.Count) : null;
        if (await ConfirmDialog.RecoverPrompt(this, pending.Count, unlockedNote) == ConfirmResult.Primary)
        {
            foreach (var doc in pending)
                (WindowHolding(doc.OriginalPath) ?? this).PlaceRecoveredDocument(doc);
            UpdateTitle(); UpdateWordCount(); PublishMcpDocument(); SyncTabStrip(); PersistSessionDocuments();
            SetStatus(pending.Count == 1
                ? "Recovered an unsaved document from a previous session."
                : $"Recovered {pending.Count} unsaved documents from a previous session.");
        }
        // Cleared whether restored or declined, so the same archive is never offered again.
        recovery.Clear();
    }

    // ── Undo / Redo and formatting ──────────────────────────────────────────────

    private void RefreshUndoRedoSensitivity()
    {
        var visualIsTarget = VisualIsTarget;
        // Undo state follows whichever editor currently takes input.
        if (_undoButton != null) _undoButton.Sensitive = visualIsTarget ? _visual.CanUndo : _editor.CanUndo;
        if (_redoButton != null) _redoButton.Sensitive = visualIsTarget ? _visual.CanRedo : _editor.CanRedo;
    }

    private void ApplyFormat(MarkdownFormatAction action)
    {
        if (Shell?.IsHardBlocked ?? false) return;
        if (VisualIsTarget)
        {
            _visual.Format(action);
            _visual.Focus();
            if (action == MarkdownFormatAction.Bold) _vm.NoteBoldApplied();
            return;
        }
        var text = _editor.Text ?? string.Empty;
        int start = Math.Min(_editor.SelectionStart, _editor.SelectionEnd);
        int length = Math.Max(_editor.SelectionStart, _editor.SelectionEnd) - start;
        var result = MarkdownFormatter.Apply(text, start, length, action);
        // The formatter's selection is clamped to the new text, and the end is kept at or after
        // the start, so a bad range never reaches the editor.
        int len = result.NewText.Length;
        int s = Math.Clamp(result.NewSelectionStart, 0, len);
        int e = Math.Clamp(result.NewSelectionStart + result.NewSelectionLength, s, len);
        _editor.ReplaceDocument(result.NewText, s, e);
        _editor.Focus();
        if (action == MarkdownFormatAction.Bold) _vm.NoteBoldApplied();
    }

    // ── Outline sidebar ─────────────────────────────────────────────────────────
    // Lists the document's headings; clicking one jumps to it.

    private void ToggleOutline()
    {
        // The outline is rebuilt only when shown, so a hidden sidebar doesn't parse on each
        // toggle.
        var show = !_outlineColumn.GetVisible();
        if (show) RebuildOutline();
        _outlineColumn.SetVisible(show);
        if (show)
        {
            _outlinePaned?.SetPosition(OutlineSidebarWidth);
            _outlineButton.AddCssClass("accent");
            return;
        }
        _outlineButton.RemoveCssClass("accent");
    }

    private void RebuildOutline()
    {
        // The next sibling is read before removal because removing a child breaks its sibling
        // links.
        for (var c = _outlineList.GetFirstChild(); c != null; )
        {
            var next = c.GetNextSibling();
            _outlineList.Remove(c);
            c = next;
        }
        var heads = MarkdownOutline.Parse(_editor.Text ?? string.Empty);
        if (heads.Count == 0)
        {
            var hint = global::Gtk.Label.New("No headings yet — add # Heading lines.");
            hint.AddCssClass("muted");
            hint.Halign = global::Gtk.Align.Start;
            hint.MarginStart = 8;
            hint.MarginTop = 6;
            hint.MarginBottom = 6;
            _outlineList.Append(hint);
            return;
        }
        foreach (var h in heads)
        {
            // Captured per heading so each button's handler jumps to its own offset.
            var offset = h.Offset;
            var btn = global::Gtk.Button.New();
            btn.AddCssClass("flat");
            var lbl = global::Gtk.Label.New(h.Title);
            lbl.Halign = global::Gtk.Align.Start;
            lbl.SetEllipsize(Pango.EllipsizeMode.End);
            // Indentation is 14 pixels per level below 1, e.g. a level-3 heading starts 28 pixels
            // in.
            lbl.SetMarginStart((h.Level - 1) * 14);
            if (h.Level == 1) lbl.AddCssClass("h2");
            btn.SetChild(lbl);
            btn.OnClicked += (_, _) => JumpToOffset(offset);
            _outlineList.Append(btn);
        }
    }

    /// <summary>Moves the caret to an offset in whichever editor is active.</summary>
    private void JumpToOffset(int offset)
    {
        // Heading offsets come from the source text, so both editors clamp against the source
        // length.
        var length = _editor.Text?.Length ?? 0;
        if (VisualIsTarget)
        {
            var pos = Math.Clamp(offset, 0, length);
            _visual.SelectRange(pos, pos);
            _visual.Focus();
            return;
        }
        _editor.CaretIndex = Math.Clamp(offset, 0, length);
        _editor.ScrollToCaret();
        _editor.Focus();
    }

    // ── Rich copy ───────────────────────────────────────────────────────────────
    // The rendered page with its CSS inlined, offered to the clipboard as "text/html".
    private async Task CopyRichAsync()
    {
        var clipboard = GetClipboard();
        var markdown = _editor.Text ?? string.Empty;
        try
        {
            var page = await FormattedCopy.BuildHtmlAsync(markdown, ExportCss());
            var bytes = GLib.Bytes.New(Encoding.UTF8.GetBytes(page));
            clipboard.SetContent(Gdk.ContentProvider.NewForBytes("text/html", bytes));
            SetStatus("Copied formatted text to the clipboard.");
        }
        catch (Exception)
        {
            // Never fail silently: plain text is the next floor down.
            try
            {
                clipboard.SetText(markdown);
                SetStatus("Copied to the clipboard.");
            }
            catch { SetStatus("Couldn't copy to the clipboard."); }
        }
    }

    /// <summary>Copies the rendered HTML to the clipboard as plain text.</summary>
    private void CopyHtmlSource()
    {
        try
        {
            var html = MarkdownRenderer.Render(_editor.Text ?? string.Empty);
            GetClipboard().SetText(html);
            SetStatus("Copied HTML to the clipboard.");
            Analytics?.Track("copy_html", null);
        }
        catch (Exception)
        {
            SetStatus("Couldn't copy to the clipboard.");
        }
    }

    // ── Font sizing ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Steps the text size: a selection (or the range just sized, while nothing
    /// changed since) gets its own size; otherwise the editor font size changes
    /// in every window.
    /// </summary>
    private void StepFont(int delta)
    {
        var editorShown = _splitPaned.GetStartChild()?.GetVisible() ?? false;
        // With the source editor hidden, the selection is treated as empty, so the step falls to
        // the global font size.
        var a = editorShown ? Math.Min(_editor.SelectionStart, _editor.SelectionEnd) : 0;
        var b = editorShown ? Math.Max(_editor.SelectionStart, _editor.SelectionEnd) : 0;
        // A collapsed caret right after a range we just sized (with nothing typed
        // since) re-targets that range.
        if (editorShown && b == a && _lastSizedText is { } sized && a == _lastSizedEnd
            && string.Equals(_editor.Text ?? string.Empty, sized, StringComparison.Ordinal))
        {
            a = _lastSizedStart;
            b = _lastSizedEnd;
        }
        if (b > a)
        {
            if (Shell?.IsHardBlocked ?? false) return;
            var text = _editor.Text ?? string.Empty;
            var result = SelectionFontSize.Step(text, a, b - a, delta);
            // When the step changes nothing, the remembered range is left as it was.
            if (!string.Equals(result.NewText, text, StringComparison.Ordinal))
            {
                var len = result.NewText.Length;
                int s = Math.Clamp(result.NewSelectionStart, 0, len);
                int e = Math.Clamp(result.NewSelectionStart + result.NewSelectionLength, s, len);
                _editor.ReplaceDocument(result.NewText, s, e);
                // The range is remembered so the next step can reach it after the selection
                // collapses.
                _lastSizedText = _editor.Text; _lastSizedStart = s; _lastSizedEnd = e;
            }
            _editor.Focus();
            return;
        }
        ForgetSizedRange();
        int cur = Settings?.EditorFontSize ?? (int)_editor.FontSize;
        ApplyFontSize(cur + delta, persist: true);
        // Read back after applying because the size may have been clamped, e.g. 24 + 1 stays 24;
        // other windows get that value without saving it again.
        var sizedAt = Settings?.EditorFontSize ?? (int)_editor.FontSize;
        foreach (var w in DocumentWindows)
            if (w != this) w.ApplyFontSize(sizedAt, persist: false);
    }

    private void ForgetSizedRange() { _lastSizedText = null; _lastSizedStart = _lastSizedEnd = -1; }

    private void ApplyFontSize(int size, bool persist)
    {
        // Sizes are held to 11..24 points in every path, including other windows and settings read
        // at start.
        size = Math.Clamp(size, 11, 24);
        _editor.FontSize = size;
        _fontReadout.SetText(size.ToString());
        if (persist && Settings != null && Settings.EditorFontSize != size)
        {
            Settings.EditorFontSize = size;
            Settings.Save();
        }
        RestyleVisual();
    }

    // ── Appearance (Auto · Light · Dark) ────────────────────────────────────────

    /// <summary>Cycles Auto → Light → Dark, applied to every window.</summary>
    private void CycleAppearance() =>
        SetAppearance(_appearance == "Auto" ? "Light" : _appearance == "Light" ? "Dark" : "Auto");

    /// <summary>Applies an appearance to all windows and persists the preference.</summary>
    private void SetAppearance(string mode)
    {
        foreach (var win in DocumentWindows) win.ApplyAppearance(mode);
        if (Settings != null) { Settings.AppearanceMode = mode; Settings.Save(); }
    }

    /// <summary>
    /// The appearance half of <see cref="SetAppearance"/> — also used for a new
    /// window. Anything but Light or Dark is Auto.
    /// </summary>
    private void ApplyAppearance(string mode)
    {
        _appearance = mode is "Light" or "Dark" ? mode : "Auto";
        var light = MarkdlyChromeTheme.IsLight(_appearance);
        MarkdlyChromeTheme.Apply(light);
        _editor.SetAppearance(light);
        RestyleVisual();
        // Auto shows its own icon since the resolved light or dark state isn't named on the
        // button.
        var icon = _appearance == "Light" ? "☀" : _appearance == "Dark" ? "☾" : "◐";
        _appearanceButton.SetLabel(icon + " " + _appearance);
    }

    // ── Recent menu ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Rebuilds ⋯ ▸ Recent Documents: the ten most recent paths, then a Clear
    /// Menu item; each entry is a Gio action registered afresh.
    /// </summary>
    private void RefreshRecentMenu()
    {
        if (_recentSection == null || _moreActions == null) return;
        _recentSection.RemoveAll();
        bool hardBlocked = Shell?.IsHardBlocked ?? false;
        var recents = Settings?.RecentFiles;
        // While hard blocked the menu shows a disabled entry, so no recent file can be opened from
        // it.
        if (hardBlocked || recents == null || recents.Count == 0)
        {
            _recentSection.Append(
                hardBlocked ? "Open Recent unavailable" : "No Recent Documents",
                "more.recent_none");
            EnsureDisabledAction("recent_none");
            return;
        }
        int i = 0;
        // Action names are by position, so recent_0..recent_9 are replaced on each rebuild rather
        // than piling up.
        foreach (var recent in recents.Take(10))
        {
            var path = recent.Path;
            var name = $"recent_{i}";
            ReplaceRecentAction(name, () => _ = OpenRecentPathAsync(path));
            _recentSection.Append(recent.Name, "more." + name);
            i++;
        }
        ReplaceRecentAction("recent_clear", () =>
        {
            Settings?.ClearRecentFiles();
            Settings?.Save();
            RefreshEveryRecentMenu();
        });
        _recentSection.Append("Clear Menu", "more.recent_clear");
    }

    /// <summary>(Re)registers a recent-menu action, replacing any earlier one of the same name.</summary>
    private void ReplaceRecentAction(string name, System.Action handler)
    {
        // Removing first lets the new closure, with its new path, replace the stale one under the
        // same name.
        if (_moreActions.LookupAction(name) != null) _moreActions.RemoveAction(name);
        var action = Gio.SimpleAction.New(name, null);
        action.OnActivate += (_, _) => handler();
        _moreActions.AddAction(action);
    }

    private void EnsureDisabledAction(string name)
    {
        if (_moreActions.LookupAction(name) is Gio.SimpleAction existing) { existing.Enabled = false; return; }
        var action = Gio.SimpleAction.New(name, null);
        action.Enabled = false;
        _moreActions.AddAction(action);
    }

    private async Task OpenRecentPathAsync(string path)
    {
        if (Shell?.IsHardBlocked ?? false) return;
        if (!File.Exists(path))
        {
            SetStatus($"Couldn't find {Path.GetFileName(path)} — it may have moved or been deleted.");
            // A missing file prunes the list and refreshes every window's menu so the dead entry
            // disappears everywhere.
            Settings?.PruneRecentFiles();
            Settings?.Save();
            RefreshEveryRecentMenu();
            return;
        }
        await OpenPathAsync(path, "recent");
    }

    /// <summary>File → Open chooser for an encrypted document: pick the file, then unlock it with its passphrase.</summary>
    private async Task OpenEncryptedFromPickerAsync()
    {
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Open encrypted Markdly document");
        var filters = Gio.ListStore.New(global::Gtk.FileFilter.GetGType());
        var encrypted = global::Gtk.FileFilter.New();
        encrypted.Name = "Encrypted Markdly";
        encrypted.AddPattern("*.mrkds");
        encrypted.AddPattern("*.enc");
        filters.Append(encrypted);
        var anyFile = global::Gtk.FileFilter.New();
        anyFile.Name = "All files";
        anyFile.AddPattern("*");
        filters.Append(anyFile);
        dialog.SetFilters(filters);
        Gio.File file;
        try
        {
            file = await dialog.OpenAsync(this);
        }
        catch { return; }
        var path = file?.GetPath();
        // Files without a local path, such as remote locations, can't be unlocked.
        if (string.IsNullOrEmpty(path)) { SetStatus("Pick a local encrypted file."); return; }
        await OpenEncryptedAsync(path, System.IO.Path.GetFileName(path));
    }

    private void OpenSnippetsEditor()
    {
        var snippets = Shell?.Snippets;
        if (snippets == null)
            return;

        var editor = new SnippetsWindow(new SnippetsEditorViewModel(snippets, Shell?.AnalyticsService));
        editor.ShowOn(this);
    }

    private void ToggleVimMode()
    {
        if (Settings == null)
            return;

        Settings.VimModeEnabled = !Settings.VimModeEnabled;
        Settings.Save();
        foreach (var win in DocumentWindows) win.RefreshVimEnabled();
        SetStatus(Settings.VimModeEnabled ? "Vim mode on." : "Vim mode off.");
    }

    private void OpenSettingsOverlay()
    {
        if (Shell?.OpenSettingsCommand?.CanExecute(null) == true)
        {
            // Settings show in the first window, so it is raised before the command runs.
            FirstWindow.BringForward();
            Shell.OpenSettingsCommand.Execute(null);
        }
    }

    // ── Status, title and export helpers ────────────────────────────────────────

    /// <summary>The word count: whitespace-separated words, "1 word" / "N words".</summary>
    private void UpdateWordCount()
    {
        var text = _editor.Text ?? string.Empty;
        // Runs of whitespace count once because empty entries are dropped; an empty document gives
        // "0 words".
        var words = text.Split(new[] { ' ', '\t', '\n', '\r', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries).Length;
        _wordCountText.SetText(words == 1 ? "1 word" : $"{words} words");
    }

    // Status updates are posted to the UI thread, so any thread may call.
    private void SetStatus(string text, StatusKind kind = StatusKind.Notice)
    {
        TalviDex.UiDispatcher.Post(() => _status.Show(text, kind));
    }

    private void ClearStatus()
    {
        TalviDex.UiDispatcher.Post(() => _status.Clear());
    }

    private void PublishMcpDocument()
    {
        try
        {
            // Decrypted text is never published; the shared document is cleared instead.
            if (BufferFromEncryptedSource)
            {
                McpIntegrationService.ClearOpenDocument();
                return;
            }

            McpIntegrationService.PublishOpenDocument(
                Settings?.McpWriteAccessEnabled == true,
                string.IsNullOrEmpty(CurrentFilePath) ? null : CurrentFilePath,
                _editor.Text ?? string.Empty);
        }
        catch (Exception)
        {
            // A local MCP publish failure must never make the editor lossy.
        }
    }

    private void UpdateTitle()
    {
        Title = (IsDirty ? "• " : "") + _active.DisplayName + " — Markdly";
    }

    private string ExportCss() => Shell?.Theme?.ExportCss() ?? string.Empty;

    private string ExportTitle() => Path.GetFileNameWithoutExtension(DefaultExportName(".md"));

    /// <summary>Starts a file dialog in the document's folder (or the last used one).</summary>
    private void StartInDocumentFolder(global::Gtk.FileDialog dialog, string documentPath)
    {
        var folder = SaveDialogFolder.For(documentPath, Settings?.LastFilePath);
        if (folder != null)
            dialog.SetInitialFolder(Gio.FileHelper.NewForPath(folder));
    }

    private string DefaultExportName(string extension) =>
        (!string.IsNullOrEmpty(CurrentFilePath) ? Path.GetFileNameWithoutExtension(CurrentFilePath)
            : !string.IsNullOrEmpty(_active.AssignedTitle) ? Path.GetFileNameWithoutExtension(_active.AssignedTitle)
            : "untitled") + extension;

    /// <summary>The embedded welcome document, or a short placeholder when it can't be read.</summary>
    private static string LoadWelcome()
    {
        const string fallback = "# Markdly\n\nStart typing…";
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("Welcome.md", StringComparison.OrdinalIgnoreCase));
            if (resource == null) return fallback;
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) return fallback;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return fallback;
        }
    }

    internal global::Gtk.Button ReviewButton { get; private set; }

    internal global::Gtk.Widget EditorShellForTests => _editorShell;

    internal global::Gtk.MenuButton MoreActionsButton => _moreButton;
}
