using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using TaldaTo;
using TalviDex;
using Gtk;
using WebKit;
using Markdly.Services;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services.Editor;
using Markdly.ViewModels;
using Markdly.Views.Editor;
using Markdly.Gtk;

namespace Markdly.Views;

public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    /// <summary>
    /// Opens a local file, with source as the analytics tag (for example "drag_drop", "sidebar" or
    /// "quick_open"). The file is treated as encrypted if EncryptionService matches either its path
    /// or its first bytes. Plain files are read whole as text and placed in the window
    /// WindowForOpenedDocument returns. Any exception from reading or placing becomes a status
    /// notice instead of propagating to the caller.
    /// </summary>
    private async Task OpenPathAsync(string path, string source)
    {
        try
        {
            var head = await ReadHeadAsync(path);
            if (EncryptionService.IsEncryptedFile(path) || EncryptionService.IsEncrypted(head))
            {
                await OpenEncryptedAsync(path, System.IO.Path.GetFileName(path));
                return;
            }

            var text = await File.ReadAllTextAsync(path);
            // When ShowIfOpen returns true, the path is already handled, so the text read above is
            // dropped and nothing new is placed.
            if (ShowIfOpen(path))
            {
                return;
            }
            WindowForOpenedDocument().PlaceOpenedFile(path, text, source);
        }
        catch (Exception ex)
        {
            SetStatus("Could not open file: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Loads text that has already been read into this window as a file-backed document. It runs on
    /// whichever window WindowForOpenedDocument chose, so every field set here belongs to that
    /// window. A failure partway through leaves the steps already done in place and reports only a
    /// status notice.
    /// </summary>
    private void PlaceOpenedFile(string path, string text, string source)
    {
        try
        {
            // Runs before any state is set, so the path, text and flags below land in the session
            // this call prepares.
            PrepareSessionForOpen(path);
            CurrentFilePath = path;
            BufferFromEncryptedSource = false;
            OpenCloudTitle = null;
            // LastFilePath, the recent list and every window's recent menu are updated only when
            // Settings is available; the other steps still run without it.
            if (Settings is { } s)
            {
                s.LastFilePath = path;
                s.AddRecentFile(path);
                s.Save();
                RefreshEveryRecentMenu();
            }
            Shell?.Search?.UpdateRoot(path);
            _editor.Text = text;
            // Cleared after the text is assigned, so the content just loaded from disk starts out
            // as unmodified.
            IsDirty = false;
            UpdateTitle();
            PublishMcpDocument();
            _vm.NoteDocumentReplaced();
            SyncTabStrip();
            PersistSessionDocuments();
            SetStatus("Opened " + System.IO.Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("file_opened", new Dictionary<string, object> { ["source"] = source });
            _workspaceSidebar?.RefreshOpenHighlight();
        }
        catch (Exception ex)
        {
            SetStatus("Could not open file: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Handles one activation argument. A blank argument is ignored. While the shell is
    /// hard-blocked, the argument goes back into _pendingOpens to be retried later instead of being
    /// dropped. Files are opened in FrontWindow, which may not be this window.
    /// </summary>
    private async Task HandleActivationArgAsync(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            return;
        }

        if (Shell?.IsHardBlocked == true)
        {
            _pendingOpens.PutBack(arg);
            return;
        }

        var front = FrontWindow;
        if (arg.StartsWith("markdly://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri))
            {
                return;
            }

            var host = uri.Host.ToLowerInvariant();
            switch (host)
            {
                case "open":
                    var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
                    var pathParam = q.Get("path");
                    if (!string.IsNullOrWhiteSpace(pathParam) && File.Exists(pathParam))
                    {
                        await front.OpenPathAsync(pathParam, "url_scheme");
                    }
                    break;
                case "auth":
                case "auth-callback":
                case "signed-in":
                case "checkout-callback":
                    break;
                default:
                {
                    var candidate = Uri.UnescapeDataString(uri.LocalPath);
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    {
                        await front.OpenPathAsync(candidate, "url_scheme");
                    }
                    break;
                }
            }
            return;
        }

        if (File.Exists(arg))
        {
            await front.OpenPathAsync(arg, "activation");
        }
        else
        {
            front.SetStatus(
                $"We couldn't open {System.IO.Path.GetFileName(arg)}. It may have been moved or deleted.",
                StatusKind.Notice);
        }
    }

    /// <summary>
    /// Public entry for activation arguments. The work is posted to UiDispatcher so window and
    /// queue access happen there. The front window is presented first, all arguments are queued,
    /// and OpenPendingAsync then drains the queue without being awaited.
    /// </summary>
    public void HandleActivation(IReadOnlyList<string> args)
    {
        UiDispatcher.Post(() =>
        {
            FrontWindow.Present();
            _pendingOpens.Add(args);
            _ = OpenPendingAsync();
        });
    }

    private void WireDragDrop()
    {
        try
        {
            // Accepts the drop as a string with the Copy action. OnFileDropped then parses that
            // string as a URI list.
            var drop = DropTarget.New(GObject.Type.String, Gdk.DragAction.Copy);
            drop.OnDrop += OnFileDropped;
            // Taken before the editor or preview (which would insert the path as text), but only for file drags.
            drop.SetPropagationPhase(PropagationPhase.Capture);
            // A drag counts only if its formats include text/uri-list, so plain text drags are
            // refused here and pass on to the widgets below.
            drop.OnAccept += (_, a) => a.Drop.GetFormats().ContainMimeType("text/uri-list");
            AddController(drop);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when it claims the drop: the shell is not blocked, a first non-blank line
    /// exists, and that line names an existing file. Returning false in every other case lets the
    /// drop go elsewhere. Only the first file of a multi-file drop is used.
    /// </summary>
    private bool OnFileDropped(DropTarget sender, DropTarget.DropSignalArgs args)
    {
        if (Shell?.IsHardBlocked == true)
        {
            return false;
        }

        var raw = args.Value.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var first = raw.Split(['\n', '\r'])
            .FirstOrDefault(static s => !string.IsNullOrWhiteSpace(s))?.Trim();
        if (string.IsNullOrWhiteSpace(first))
        {
            return false;
        }

        var path = first;
        if (Uri.TryCreate(first, UriKind.Absolute, out var u) && u.IsFile)
        {
            path = u.LocalPath;
        }

        if (!File.Exists(path))
        {
            return false;
        }

        // The open is started without awaiting it, so the drop signal gets its answer at once.
        _ = OpenDroppedPathAsync(path);
        return true;
    }

    private async Task OpenDroppedPathAsync(string path)
    {
        // Checks the block again when the open actually starts, in addition to the check made when
        // the drop was accepted.
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        await OpenPathAsync(path, "drag_drop");
    }

    /// <summary>
    /// Returns at most the first 8 bytes of the file, used to sniff for the encryption header. A
    /// single ReadAsync is used, so a 5-byte file returns head[..5]. Any error opening or reading
    /// the file returns an empty array, which the caller then checks like any other content.
    /// </summary>
    private static async Task<byte[]> ReadHeadAsync(string path)
    {
        try
        {
            await using var fs = File.OpenRead(path);
            var head = new byte[8];
            var read = await fs.ReadAsync(head.AsMemory(0, head.Length));
            return read == head.Length ? head : head[..Math.Max(0, read)];
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    private async Task FileSaveAsync()
    {
        // First branch: the current path is an encrypted file. The passphrase is asked for on
        // every save without a confirmation field, and the text is written as encrypted bytes.
        if (EncryptionService.IsEncryptedFile(CurrentFilePath))
        {
            var passphrase = await PassphraseDialog.Prompt(
                this,
                "Save Encrypted Document",
                "Enter the passphrase for this encrypted document.",
                requireConfirmation: false);
            // A cancelled or empty passphrase ends the save, writes nothing and leaves IsDirty
            // unchanged.
            if (string.IsNullOrEmpty(passphrase))
            {
                return;
            }

            try
            {
                var payload = EncryptionService.Encrypt(_editor.Text ?? string.Empty, passphrase);
                await File.WriteAllBytesAsync(CurrentFilePath!, payload);
                IsDirty = false;
                UpdateTitle();
                SetStatus("Saved " + System.IO.Path.GetFileName(CurrentFilePath!), StatusKind.Notice);
                Analytics?.Track("file_saved", new Dictionary<string, object> { ["encrypted"] = true });
            }
            catch (Exception ex)
            {
                SetStatus("Save failed: " + ex.Message, StatusKind.Notice);
            }
            return;
        }

        // Second branch: a plain file-backed document is written as text in place. Text unlocked
        // from an encrypted source is excluded, so it never lands here.
        if (!BufferFromEncryptedSource && !string.IsNullOrEmpty(CurrentFilePath))
        {
            // The visual editor's pending edits reach the buffer before it is written.
            if (VisualShowing) await _visual.FlushAsync();
            try
            {
                await File.WriteAllTextAsync(CurrentFilePath!, _editor.Text ?? string.Empty);
                Recovery?.ClearDocument(_active.Id);
                _vm.NoteDocumentSaved(CurrentFilePath, _active.Id);
                IsDirty = false;
                UpdateTitle();
                SetStatus("Saved " + System.IO.Path.GetFileName(CurrentFilePath!), StatusKind.Notice);
                Analytics?.Track("file_saved", new Dictionary<string, object> { ["encrypted"] = false });
            }
            catch (Exception ex)
            {
                SetStatus("Save failed: " + ex.Message, StatusKind.Notice);
            }
            return;
        }

        // Fallback when there is no usable path, or the buffer came from an encrypted source: a
        // Save As dialog decides where the text goes.
        await FileSaveAsAsync();
    }

    /// <summary>Writes the text encrypted, under a passphrase asked for (twice) first.</summary>
    private async Task WriteEncryptedAsync(string path, string content)
    {
        var passphrase = await PassphraseDialog.Prompt(
            this,
            "Save Encrypted Document",
            "Choose the passphrase for this encrypted copy.",
            requireConfirmation: true);
        // Throwing instead of returning makes FileSaveAsAsync's catch report "Save failed: No
        // passphrase was entered." and skip all the saved-state bookkeeping after the write.
        if (string.IsNullOrEmpty(passphrase)) throw new OperationCanceledException("No passphrase was entered.");
        await File.WriteAllBytesAsync(path, EncryptionService.Encrypt(content, passphrase));
    }

    private async Task FileSaveAsAsync()
    {
        // A re-encrypting Save As needs both an encrypted origin and an existing path. Without a
        // path, the save is a plain Markdown save.
        var wantEncrypted = BufferFromEncryptedSource && !string.IsNullOrEmpty(CurrentFilePath);
        // Captured before any await so the save lands on the tab that started it; the visual
        // editor's pending edits are flushed into the buffer first.
        var session = _active;
        if (VisualShowing) await _visual.FlushAsync();
        try
        {
            var dialog = FileDialog.New();
            dialog.SetTitle(wantEncrypted ? "Keep Encrypting As" : "Save Markdown As");
            dialog.SetInitialName(wantEncrypted
                ? SuggestedDocumentFilename.ForSaveAs(
                    CurrentFilePath,
                    _editor.Text ?? string.Empty,
                    markdown: true,
                    preserveExtension: true)
                : SuggestedDocumentFilename.ForSaveAs(
                    CurrentFilePath,
                    _editor.Text ?? string.Empty,
                    markdown: true));

            // The dialog starts in the current file's folder. Both arms resolve to that folder
            // whenever the file exists, and to no folder when there is no path.
            var folder = wantEncrypted && File.Exists(CurrentFilePath)
                ? Path.GetDirectoryName(CurrentFilePath!)
                : CurrentFilePath is not null ? Path.GetDirectoryName(CurrentFilePath) : null;
            if (!string.IsNullOrEmpty(folder))
            {
                dialog.SetInitialFolder(Gio.FileHelper.NewForPath(folder));
            }

            var filter = FileFilter.New();
            filter.SetName("Markdown");
            filter.AddPattern("*.md");
            filter.AddPattern("*.markdown");
            filter.AddPattern("*.mdx");
            // The encrypted extensions are offered only when re-encrypting, so a plain save lists
            // just .md, .markdown and .mdx.
            if (wantEncrypted)
            {
                filter.AddPattern("*.md.mrkds");
                filter.AddPattern("*.markdown.mrkds");
                filter.AddPattern("*.mdx.mrkds");
                filter.AddPattern("*.mrkds");
            }

            var filters = Gio.ListStore.New(FileFilter.GetGType());
            filters.Append(filter);
            dialog.SetFilters(filters);
            dialog.SetDefaultFilter(filter);

            // A cancelled dialog, or a chosen location with no local path, returns without writing
            // anything.
            var file = await dialog.SaveAsync(this);
            if (file is null || string.IsNullOrEmpty(file.GetPath()))
            {
                return;
            }
            var path = file.GetPath()!;
            var content = _editor.Text ?? string.Empty;
            // The encrypted branch writes the new copy but leaves CurrentFilePath and
            // BufferFromEncryptedSource unchanged. The plain branch points the tab at the new file
            // and marks it as no longer encrypted-sourced.
            if (wantEncrypted)
            {
                await WriteEncryptedAsync(path, content);
            }
            else
            {
                await File.WriteAllTextAsync(path, content);
                CurrentFilePath = path;
                BufferFromEncryptedSource = false;
            }
            OpenCloudTitle = null;
            // A file path now names the document, so the assigned title no longer competes with it.
            session.AssignedTitle = null;
            // Recovery data and the saved notice use the session captured before the awaits, not
            // whichever tab is active now.
            Recovery?.ClearDocument(session.Id);
            if (Settings is { } s)
            {
                s.LastFilePath = path;
                s.AddRecentFile(path);
                s.Save();
                RefreshEveryRecentMenu();
            }
            Shell?.Search?.UpdateRoot(path);
            _vm.NoteDocumentSaved(path, session.Id);
            SyncTabStrip();
            PersistSessionDocuments();
            IsDirty = false;
            UpdateTitle();
            PublishMcpDocument();
            SetStatus("Saved " + System.IO.Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("file_saved", new Dictionary<string, object> { ["encrypted"] = wantEncrypted });
            _workspaceSidebar?.RefreshOpenHighlight();
        }
        catch (Exception ex)
        {
            SetStatus("Save failed: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Asks for a target format; a null result means the dialog was dismissed. HTML and PDF have
    /// their own exporters, and every other format goes through pandoc. The analytics event is
    /// recorded before exporting, so it counts attempts whether or not the export succeeds.
    /// </summary>
    private async Task ExportAsync()
    {
        var format = await new ExportFormatDialog(new List<PandocFormat>(PandocExporter.AllFormats))
            .ShowAsync(this);
        if (format is not { } f)
        {
            return;
        }

        Analytics?.Track("export_started", new Dictionary<string, object> { ["format"] = PandocFormatInfo.PandocTo(f) });

        if (f == PandocFormat.Html)
        {
            await ExportHtmlAsync();
            return;
        }

        if (f == PandocFormat.Pdf)
        {
            await ExportPdfAsync();
            return;
        }

        await ExportPandocAsync(f);
    }

    /// <summary>
    /// Shows the editor, the preview or both, then brings the caret owner, the visual sync, undo
    /// state, the switch styling and the saved setting in line with the new mode.
    /// </summary>
    private void ApplyViewMode(string? mode) 
    {
        // Null becomes "split" and matching ignores case, so "Preview" selects preview. Any
        // unknown value falls to the default branch and is stored as "split".
        mode = (mode ?? "split").ToLowerInvariant();
        string oldMode = _viewMode;

        switch (mode) 
        {
            case "editor":
                _splitPaned.GetStartChild()?.SetVisible(true);
                _splitPaned.GetEndChild()?.SetVisible(false);
                break;
            case "preview":
                _splitPaned.GetStartChild()?.SetVisible(false);
                _splitPaned.GetEndChild()?.SetVisible(true);
                break;
            default:
                _splitPaned.GetStartChild()?.SetVisible(true);
                _splitPaned.GetEndChild()?.SetVisible(true);
                mode = "split";
                CenterSplitDivider();
                break;
        }

        _viewMode = mode;

        // Preview gives the caret to the visual side and editor takes it back. Entering split from
        // another mode keeps whichever side was showing: coming from preview yields true, from
        // editor yields false. Split to split leaves the value unchanged.
        if (mode == "preview") {
            _visualHasCaret = true;
        } else if (mode == "editor") {
            _visualHasCaret = false;
        } else if (oldMode != "split") {
            _visualHasCaret = (oldMode == "preview");
        }

        // A visual view marked stale is resynced as soon as it is shown again.
        if (_visualStale && VisualShowing)
        {
            SyncVisual();
        }

        if (mode == "split" && oldMode != "split")
        {
            AlignVisualWithMarkdown();
        }

        RefreshUndoRedoSensitivity();
        RestyleViewModeSwitch(mode);

        // The mode is saved only when no guided run is in progress, so onboarding steps never
        // overwrite the user's chosen mode.
        if (Settings is { } s && _viewModeBeforeGuidedRun == null)
        {
            s.ViewMode = mode;
            s.Save();
        }
    }

    private void BeginGuidedViewMode()
    {
        // Only the first call records the mode, so a second begin during the same run cannot
        // replace the mode to restore with a step's temporary one.
        if (_viewModeBeforeGuidedRun == null)
        {
            _viewModeBeforeGuidedRun = Settings?.ViewMode ?? "split";
        }
        RefreshReviewCover();
    }

    private void EndGuidedViewMode()
    {
        _guidedStepOnScreen = null;
        RefreshReviewCover();
        var saved = _viewModeBeforeGuidedRun;
        if (saved != null)
        {
            // The field is cleared before ApplyViewMode so that the restored mode is saved to
            // Settings again.
            _viewModeBeforeGuidedRun = null;
            ApplyViewMode(saved);
        }
        // Runs OpenPendingAsync without awaiting it, as HandleActivation does.
        _ = OpenPendingAsync();
    }

    private void PrepareForGuidedStep(string stepId)
    {
        _guidedStepOnScreen = stepId;
        // A step with no view mode of its own keeps the current layout.
        var stepMode = MarkdlyExperience.ViewModeFor(stepId);
        if (stepMode != null)
        {
            ApplyViewMode(stepMode);
        }

        if (string.Equals(stepId, MarkdlyExperience.BoldStepId, StringComparison.Ordinal))
        {
            SelectBoldDemoWord();
        }
    }

    private void SelectBoldDemoWord()
    {
        // No match for "ordinary" in the text leaves the selection and focus as they are.
        if (WordRangeFinder.Find(_editor.Text, "ordinary") is not { } range)
        {
            return;
        }

        // Selects the range [Start, Start + Length); for Start 10 and Length 8 that is 10 to 18.
        _editor.Select(range.Start, range.Start + range.Length);
        _editor.Focus();
    }

    /// <summary>
    /// Marks the button for the active mode with "selected" and dims the labels of the other two. A
    /// missing button, or one with no child, is skipped.
    /// </summary>
    private void RestyleViewModeSwitch(string mode)
    {
        void Style(Button? btn, string targetMode)
        {
            if (btn == null) return;
            var box = btn.GetChild();
            if (box == null) return;

            if (targetMode == mode)
            {
                btn.AddCssClass("selected");
                box.RemoveCssClass("dim-label");
            }
            else
            {
                btn.RemoveCssClass("selected");
                box.AddCssClass("dim-label");
            }
        }

        Style(_viewEditorBtn, "editor");
        Style(_viewSplitBtn, "split");
        Style(_viewPreviewBtn, "preview");
    }

    private void CenterSplitDivider()
    {
        if (_splitPaned is null)
        {
            return;
        }

        // A width of 0 or 1 means the pane has not been laid out yet. Once the width is known, for
        // example 1200, the divider goes to 600 at once.
        var width = _splitPaned.GetWidth();
        if (width > 1)
        {
            _splitPaned.SetPosition(width / 2);
            return;
        }

        // Only one polling timer may run at a time; this flag is cleared when the timer stops.
        if (_splitDividerCentering)
        {
            return;
        }
        _splitDividerCentering = true;

        var attempts = 0;
        // Polls every 40 ms at default-idle priority for up to 75 tries, about 3 seconds, centring
        // the divider once a real width appears. Returning false stops the timer, and after the
        // last try it gives up without moving the divider.
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, 40, () =>
        {
            var width = _splitPaned.GetWidth();
            if (width > 1)
            {
                _splitPaned.SetPosition(width / 2);
                _splitDividerCentering = false;
                return false;
            }
            if (++attempts >= 75)
            {
                _splitDividerCentering = false;
                return false;
            }
            return true;
        });
    }

    private void ToggleSidebar()
    {
        if (_workspaceSidebar is null || _shellPaned is null || Settings is null)
        {
            return;
        }

        // The toggle flips the saved setting and saves it before the widgets change. The window is
        // only widened when the sidebar is being shown.
        var show = !Settings.ShowAiWorkspace;
        Settings.ShowAiWorkspace = show;
        Settings.Save();

        ApplyWorkspaceVisibility(show, growIfNeeded: show);
    }

    private void ApplyWorkspaceVisibility(bool show, bool growIfNeeded)
    {
        if (_workspaceSidebar is null || _shellPaned is null)
        {
            return;
        }

        _workspaceSidebar.SetVisible(show);
        if (show)
        {
            // Each show resets the shell pane to WorkspaceSidebarWidth instead of keeping a width
            // the user dragged to. Hiding leaves the position alone.
            _shellPaned.SetPosition(WorkspaceSidebarWidth);
            if (growIfNeeded)
            {
                EnsureWidthForSidebar();
            }
        }

        // The toolbar button's "accent" class tracks whether the sidebar is visible.
        if (_workspaceToolbarButton is not null)
        {
            if (show)
            {
                _workspaceToolbarButton.AddCssClass("accent");
            }
            else
            {
                _workspaceToolbarButton.RemoveCssClass("accent");
            }
        }
    }

    /// <summary>
    /// Widens a window narrower than 960 px to at most 1360 px, with both limits capped to the
    /// work-area width. With a 1280 px work area and an 800 px window, the default size becomes
    /// 1280 by the current height, or 700 if the height is unknown. Any error from these calls is
    /// ignored.
    /// </summary>
    private void EnsureWidthForSidebar()
    {
        try
        {
            var workWidth = WorkArea().Item1;
            var winWidth = GetWidth();
            var minWidth = 960;
            var maxWidth = 1360;
            if (workWidth > 0)
            {
                maxWidth = Math.Min(maxWidth, (int)workWidth);
                minWidth = Math.Min(minWidth, (int)workWidth);
            }

            // A window whose width is still 0 has not been realised and is left alone.
            if (winWidth > 0 && winWidth < minWidth)
            {
                var height = GetHeight();
                SetDefaultSize(maxWidth, height > 0 ? height : 700);
            }
        }
        catch
        {
        }
    }

    private async Task OpenFromSidebarAsync(string path)
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        // A sidebar entry can outlive its file; a missing file gets a notice instead of an open
        // attempt.
        if (!File.Exists(path))
        {
            SetStatus(
                $"Couldn't find {System.IO.Path.GetFileName(path)} — it may have moved or been deleted.",
                StatusKind.Notice);
            return;
        }

        await OpenPathAsync(path, "sidebar");
    }

    private void ToggleFullScreen()
    {
        // The tab strip, app bar and status row are hidden before going full screen and shown
        // again only after leaving it. SyncTrialChip runs after _isFullScreen changes, so it sees
        // the new state.
        if (!_isFullScreen)
        {
            _isFullScreen = true;
            _tabStrip?.SetVisible(false);
            _appBarRow.SetVisible(false);
            _statusRow.SetVisible(false);
            SyncTrialChip();
            Fullscreen();
        }
        else
        {
            _isFullScreen = false;
            Unfullscreen();
            _tabStrip?.SetVisible(true);
            _appBarRow.SetVisible(true);
            _statusRow.SetVisible(true);
            SyncTrialChip();
        }

        RefreshReviewCover();
        Analytics?.Track("fullscreen_toggled", new Dictionary<string, object> { ["on"] = _isFullScreen });
    }

    /// <summary>
    /// Returning true consumes the key; returning false lets the editor handle it. Keys are checked
    /// in this order: Vim, Ctrl+Z or Ctrl+Shift+Z and Ctrl+Y, Enter for list continuation, then Tab
    /// for snippets.
    /// </summary>
    private bool Editor_CaptureKey(Key key, KeyModifiers mods)
    {
        // Called before the hard-block check, so even a blocked key press clears the remembered
        // range.
        ForgetSizedRange();
        if (Shell?.IsHardBlocked == true)
        {
            return false;
        }

        if (_vim is { IsEnabled: true } && _vim.HandleKey(key, mods))
        {
            UpdateVimIndicator();
            return true;
        }

        // Modifier bits are tested, not exact matches, so Ctrl+Alt+Z also undoes. Enter and Tab
        // below must have no modifiers at all.
        if ((mods & KeyModifiers.Control) != 0)
        {
            if (key == Key.Z)
            {
                if ((mods & KeyModifiers.Shift) != 0)
                {
                    _editor.Redo();
                }
                else
                {
                    _editor.Undo();
                }
                return true;
            }

            if (key == Key.Y)
            {
                _editor.Redo();
                return true;
            }
        }

        if (key == Key.Return && mods == KeyModifiers.None && _editor.TryContinueListOnEnter())
        {
            return true;
        }

        if (key == Key.Tab && mods == KeyModifiers.None && TryExpandSnippet())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Expands the snippet named by the word just before the caret. A word is the run of characters
    /// back to the nearest whitespace. For "see dt" with the caret at 6, the word is "dt" starting
    /// at 4. The document becomes before + expansion + after, and the caret moves to 4 +
    /// CursorOffset.
    /// </summary>
    private bool TryExpandSnippet()
    {
        if (Shell?.Snippets is not { } service)
        {
            return false;
        }

        var text = _editor.Text ?? string.Empty;
        var caret = _editor.CaretIndex;
        // A caret at 0 has no word before it, and a caret past the end cannot be used to slice the
        // text.
        if (caret <= 0 || caret > text.Length)
        {
            return false;
        }

        if (_editor.SelectionStart != _editor.SelectionEnd)
        {
            return false; // A selection is present; let Tab behave normally.
        }

        var wordStart = caret;
        while (wordStart > 0 && !char.IsWhiteSpace(text[wordStart - 1]))
        {
            wordStart--;
        }

        var typed = text.Substring(wordStart, caret - wordStart);
        if (typed.Length == 0)
        {
            return false;
        }

        var snippet = service.Find(typed);
        if (snippet is null)
        {
            return false;
        }

        var result = service.Expand(snippet);
        var before = text.Substring(0, wordStart);
        var after = text.Substring(caret);
        // The whole document is replaced rather than spliced; the caret is then placed relative to
        // where the word started.
        _editor.ReplaceDocument(before + result.Text + after);
        _editor.CaretIndex = wordStart + result.CursorOffset;
        Analytics?.Track("snippet_expanded", null);
        return true;
    }

    private void UpdateVimIndicator()
    {
        // The indicator is hidden and emptied when Vim is missing or off.
        if (_vim is null || !_vim.IsEnabled)
        {
            _vimModeText.SetVisible(false);
            _vimModeText.SetText("");
            return;
        }

        _vimModeText.SetVisible(true);
        _vimModeText.SetText(_vim.StatusLine);
    }

    private void RefreshVimEnabled()
    {
        if (_vim is null)
        {
            return;
        }

        // A missing setting counts as off.
        _vim.IsEnabled = Settings?.VimModeEnabled == true;
        UpdateVimIndicator();
    }

    /// <summary>
    /// Saves an encrypted copy of the current text and makes that copy the tab's file. A document
    /// whose path is already an encrypted file returns at once. The passphrase is asked for, with
    /// confirmation, before the save dialog, so cancelling either one writes nothing.
    /// </summary>
    private async Task EncryptDocumentAsync()
    {
        if (EncryptionService.IsEncryptedFile(CurrentFilePath))
        {
            return;
        }

        // An unsaved document gets a name drawn from its content; a saved one gets the file name
        // of its suggested encrypted path.
        var suggested = string.IsNullOrEmpty(CurrentFilePath)
            ? SuggestedDocumentFilename.ForEncryptedMarkdown(_editor.Text ?? string.Empty, null)
            : Path.GetFileName(EncryptionService.SuggestedEncryptedPath(CurrentFilePath));

        var passphrase = await PassphraseDialog.Prompt(
            this,
            "Encrypt Document",
            "Encrypt this document with a passphrase. You will need it to open and save the file.",
            requireConfirmation: true);
        if (string.IsNullOrEmpty(passphrase))
        {
            return;
        }

        try
        {
            var save = FileDialog.New();
            save.SetTitle("Save Encrypted Document");
            save.SetInitialName(suggested);

            var folder = string.IsNullOrEmpty(CurrentFilePath)
                ? null
                : Path.GetDirectoryName(CurrentFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                save.SetInitialFolder(Gio.FileHelper.NewForPath(folder));
            }

            var filter = FileFilter.New();
            filter.SetName("Encrypted Markdown");
            filter.AddPattern("*.md.mrkds");
            filter.AddPattern("*.markdown.mrkds");
            filter.AddPattern("*.mdx.mrkds");
            filter.AddPattern("*.mrkds");
            var filters = Gio.ListStore.New(FileFilter.GetGType());
            filters.Append(filter);
            save.SetFilters(filters);
            save.SetDefaultFilter(filter);

            var file = await save.SaveAsync(this);
            if (file?.GetPath() is not { } path)
            {
                return;
            }

            var payload = EncryptionService.Encrypt(_editor.Text ?? string.Empty, passphrase);
            await File.WriteAllBytesAsync(path, payload);
            // From here the tab refers to the encrypted file. A later Save goes through
            // FileSaveAsync's first branch when IsEncryptedFile recognises this path.
            CurrentFilePath = path;
            BufferFromEncryptedSource = false;
            OpenCloudTitle = null;
            IsDirty = false;
            if (Settings is { } s)
            {
                s.LastFilePath = path;
                s.AddRecentFile(path);
                s.Save();
                RefreshEveryRecentMenu();
            }
            Shell?.Search?.UpdateRoot(path);
            _vm.NoteDocumentSaved(path, _active.Id);
            Recovery?.ClearDocument(_active.Id);
            _vm.RefreshCloudState();
            SyncTabStrip();
            PersistSessionDocuments();
            UpdateTitle();
            PublishMcpDocument();
            SetStatus("Encrypted and saved " + Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("document_encrypted", null);
        }
        catch (Exception ex)
        {
            SetStatus("Could not encrypt document: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Reads the file, checks that its bytes really are an encrypted document, and asks for the
    /// passphrase without confirmation. Only after a successful decrypt is the text placed, in the
    /// window WindowForOpenedDocument picks. A read failure or a file that is not encrypted
    /// produces a notice and never shows the passphrase dialog.
    /// </summary>
    private async Task OpenEncryptedAsync(string path, string displayName)
    {
        byte[] data;
        try
        {
            data = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            SetStatus("Could not open file: " + ex.Message, StatusKind.Notice);
            return;
        }

        if (!EncryptionService.IsEncrypted(data))
        {
            SetStatus(displayName + " is not a Markdly encrypted document.", StatusKind.Notice);
            return;
        }

        var passphrase = await PassphraseDialog.Prompt(
            this,
            "Unlock " + displayName,
            "Enter the passphrase for this document.");
        if (string.IsNullOrEmpty(passphrase))
        {
            return;
        }

        try
        {
            // An EncryptionException message is shown as it is; any other failure gets the generic
            // prefix.
            var text = EncryptionService.Decrypt(data, passphrase);
            WindowForOpenedDocument().PlaceUnlockedDocument(text, displayName);
        }
        catch (EncryptionException ex)
        {
            SetStatus(ex.Message, StatusKind.Notice);
        }
        catch (Exception ex)
        {
            SetStatus("Could not decrypt document: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// The unlocked text lives only in memory. There is no file path, and the buffer is marked as
    /// coming from an encrypted source and as dirty. Because of that flag, FileSaveAsync skips its
    /// in-place plain-text branch for this buffer.
    /// </summary>
    private void PlaceUnlockedDocument(string text, string displayName)
    {
        try
        {
            PrepareSessionForOpen();
            _editor.Text = text;
            CurrentFilePath = null;
            BufferFromEncryptedSource = true;
            OpenCloudTitle = null;
            IsDirty = true;
            UpdateTitle();
            PublishMcpDocument();
            _vm.NoteDocumentReplaced();
            SyncTabStrip();
            PersistSessionDocuments();
            SetStatus(UnlockedDocuments.UnlockedStatus(displayName), StatusKind.Notice);
            Analytics?.Track("document_decrypted", null);
        }
        catch (Exception ex)
        {
            SetStatus("Could not decrypt document: " + ex.Message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Binds the document hooks from the first window only, and listens for the shell's cloud
    /// requests in every window.
    /// </summary>
    private void WireCloudLibrary()
    {
        // Each window subscribes to the cloud events, but the handlers below act only in the front
        // window, so a single window responds to each request.
        if (IsFirstWindow)
        {
            BindDocumentHooks();
        }
        _vm.OpenCloudLibraryRequested += OnOpenCloudLibraryRequested;
        _vm.CloudMessage += OnCloudMessage;
        SyncCloudControl();
    }

    private void OnOpenCloudLibraryRequested()
    {
        if (IsFrontWindow)
        {
            OpenCloudLibrary();
        }
    }

    private void OnCloudMessage(string message)
    {
        if (IsFrontWindow)
        {
            SetStatus(message, StatusKind.Notice);
        }
    }

    /// <summary>
    /// Gives the shell its window-sourced hooks: the document to push or save, the cloud entry
    /// each tab remembers, the cloud conflict prompt, and replacing the open document with what
    /// was fetched.
    /// </summary>
    private void BindDocumentHooks()
    {
        // These delegates read the editor, path and active session each time they are called, not
        // when they are bound.
        _vm.CurrentDocument = () => new CloudDocumentSnapshot(
            CurrentFilePath,
            _editor.Text ?? string.Empty,
            BufferFromEncryptedSource,
            _active.Id);

        _vm.CurrentDocumentTitle = () => _active.DisplayName;

        // What a tab remembers about its cloud copy is looked up in whichever window holds that tab.
        _vm.ReadSessionCloudEntry = key => SessionInAnyWindow(key)?.CloudBinding;
        // Writes to a key that no window holds are ignored, and reads of such a key return null.
        _vm.WriteSessionCloudEntry = (key, entry) =>
        {
            if (SessionInAnyWindow(key) is { } session)
            {
                session.CloudBinding = entry;
            }
        };

        _vm.ApplyCloudDocument = (content, title) =>
        {
            _editor.ReplaceDocument(content);
            BufferFromEncryptedSource = false;
            OpenCloudTitle = title;
            // A document backed by a local file becomes dirty, since its buffer no longer matches
            // the file. A document with no path shows the fetched content as clean.
            IsDirty = CurrentFilePath != null;
            UpdateTitle();
            UpdateWordCount();
            PublishMcpDocument();
        };

        // Primary keeps the local copy and Secondary takes the cloud copy; any other result, such
        // as dismissing the prompt, cancels.
        _vm.ResolveCloudConflict = async (message, deviceLabel) =>
            await ConfirmDialog.CloudConflictPrompt(this, message, deviceLabel) switch
            {
                ConfirmResult.Primary => CloudConflictChoice.KeepMine,
                ConfirmResult.Secondary => CloudConflictChoice.UseCloud,
                _ => CloudConflictChoice.Cancel,
            };
    }

    /// <summary>
    /// Width of the label's words beyond the ☁ icon, measured with the font they are drawn in,
    /// taken from whichever control the row currently shows; 0 when there is none.
    /// </summary>
    private int CloudWordsWidth()
    {
        // Measures the text with the widget's own Pango layout, so the font matches what is drawn.
        int Width(global::Gtk.Widget widget, string text)
        {
            widget.CreatePangoLayout(text).GetPixelSize(out var width, out _);
            return width;
        }

        // The dropdown is measured when it is visible; otherwise the plain button is. Example: if
        // "☁ Synced" measures 70 px and "☁" measures 14 px, the result is 56.
        var control = _cloudMenuButton?.GetVisible() == true ? (global::Gtk.Widget)_cloudMenuButton : _cloudButton;
        if (control == null)
        {
            return 0;
        }

        return Width(control, "☁ " + _vm.CloudButtonLabel)
             - Width(control, "☁");
    }

    /// <summary>
    /// Shows the plain ☁ control for every state but an open cloud document, which gets the
    /// dropdown in the same slot. In compact mode the label is the ☁ alone.
    /// </summary>
    private void SyncCloudControl()
    {
        if (_cloudButton == null || _cloudMenuButton == null)
        {
            return;
        }

        // Both controls get the same label and tooltip, and only one is visible at a time. Only
        // the plain button has its sensitivity and the "accent" class set for the Stale state.
        var state = _vm.CloudState;
        var inCloud = state == CloudButtonState.InCloud;
        var label = _cloudCompact ? "☁" : "☁ " + _vm.CloudButtonLabel;

        _cloudMenuButton.SetVisible(inCloud);
        _cloudMenuButton.TooltipText = _vm.CloudButtonTooltip;
        _cloudMenuButton.SetLabel(label);

        _cloudButton.SetVisible(!inCloud);
        _cloudButton.SetLabel(label);
        _cloudButton.TooltipText = _vm.CloudButtonTooltip;
        AccessibleName.Set(_cloudButton, _vm.CloudButtonLabel);
        AccessibleName.Set(_cloudMenuButton, _vm.CloudButtonLabel);

        _cloudButton.SetSensitive(_vm.IsCloudActionEnabled);
        if (state == CloudButtonState.Stale)
        {
            _cloudButton.AddCssClass("accent");
        }
        else
        {
            _cloudButton.RemoveCssClass("accent");
        }
    }

    private void OpenCloudLibrary()
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        // Both the service and the index must exist; otherwise the user gets a retry notice and no
        // window opens.
        var service = _vm.CloudLibrary;
        var index = _vm.CloudIndex;
        if (service == null || index == null)
        {
            SetStatus("Your cloud library isn't ready yet. Try again in a moment.", StatusKind.Notice);
            return;
        }

        var library = new CloudLibraryViewModel(service, index);
        library.OpenRequested += OpenCloudDocument;
        library.SignInRequested += () => _vm.RequestSignIn();

        // The window is shown before LoadAsync is started, without awaiting it, so it can appear
        // while entries are still loading.
        var window = new CloudLibraryWindow(library);
        window.ShowOn(this);
        _ = library.LoadAsync();
    }

    private void OpenCloudDocument(CloudDocument document)
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        // When another window should receive the document, the call is passed to that window and
        // this one changes nothing.
        var target = WindowForOpenedDocument();
        if (!ReferenceEquals(target, this))
        {
            target.OpenCloudDocument(document);
            return;
        }
        // The new session's path is cleared and the cloud title becomes the tab's name; null
        // content opens as an empty document.
        PrepareSessionForOpen();

        CurrentFilePath = null;
        BufferFromEncryptedSource = false;
        OpenCloudTitle = document.Title;
        _editor.Text = document.Content ?? string.Empty;
        IsDirty = false;
        UpdateTitle();
        UpdateWordCount();
        PublishMcpDocument();
        SyncTabStrip();
        PersistSessionDocuments();

        // The button now shows that this document is in sync and what it would round-trip to;
        // the first local edit flips it. Doing this last keeps the editor's text change from
        // being mistaken for one.
        _vm.AdoptCloudDocument(document);
        SetStatus("Opened " + document.Title + " from your cloud library.", StatusKind.Notice);
        Analytics?.Track("file_opened", new Dictionary<string, object> { ["source"] = "cloud_library" });
    }

    private async Task OpenQuickOpenAsync()
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        // The base folder is the current file's folder, resolved to an absolute path. An unsaved
        // document has none, so quick open is refused with a notice.
        var base_ = string.IsNullOrEmpty(CurrentFilePath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(CurrentFilePath));
        if (string.IsNullOrEmpty(base_))
        {
            SetStatus("Save this document first to quick-open files from its folder.", StatusKind.Notice);
            return;
        }

        // A selection starts OpenQuickOpenSelectionAsync without awaiting it. That method
        // re-checks the block and the file's existence before opening.
        var viewModel = new QuickOpenViewModel(path => _ = OpenQuickOpenSelectionAsync(path));
        var window = new QuickOpenWindow(viewModel);
        // Loading starts before the window is shown and is not awaited.
        _ = viewModel.LoadAsync(base_);
        window.ShowOn(this);
        await Task.CompletedTask;
    }

    private async Task OpenQuickOpenSelectionAsync(string path)
    {
        if (Shell?.IsHardBlocked == true)
        {
            return;
        }

        if (!File.Exists(path))
        {
            SetStatus("Couldn't find " + Path.GetFileName(path) + ".", StatusKind.Notice);
            return;
        }

        await OpenPathAsync(path, "quick_open");
    }

    private async Task OpenWorkspaceSearchAsync()
    {
        if (Shell?.Search is not { } search)
        {
            return;
        }
        // The root is refreshed from the current path on every call, so a null path can leave
        // RootDir empty; the check below then refuses the search.
        search.UpdateRoot(CurrentFilePath);
        if (string.IsNullOrEmpty(search.RootDir))
        {
            SetStatus("Save this document first to search its folder.", StatusKind.Notice);
            return;
        }

        var viewModel = new WorkspaceSearchViewModel(search, Shell?.AnalyticsService);
        // A jump from the search window awaits JumpToFileLineAsync inside the event handler and
        // carries the path and line that were chosen.
        viewModel.JumpRequested += async (path, line) => await JumpToFileLineAsync(path, line);
        var window = new WorkspaceSearchWindow(viewModel);
        window.ShowOn(this);
        await Task.CompletedTask;
    }
}
