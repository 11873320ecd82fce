using System;
using System.Collections.Generic;
using System.IO;
using Gtk;
using Markdly.Models;
using Markdly.Services;
using FileDialog = Gtk.FileDialog;
using Task = System.Threading.Tasks.Task;

namespace Markdly.Views;

public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    private async Task EncryptDocumentAsync()
    {
        var passphrase = await PassphraseDialog.Prompt(this, "Encrypt this document", "Choose a passphrase. Without it, this file cannot be recovered.", true);
        // A cancelled prompt and an empty passphrase both end here, so nothing is ever encrypted
        // without a passphrase.
        if (string.IsNullOrEmpty(passphrase)) return;

        var baseName = string.IsNullOrEmpty(CurrentFilePath) ? "Untitled" : Path.GetFileNameWithoutExtension(CurrentFilePath);
        var dialog = FileDialog.New();
        dialog.SetTitle("Encrypt document");
        dialog.SetInitialName(baseName + ".md.enc");
        dialog.SetFilters(BuildSaveFilters("Encrypted Markdly document", new[] { "*.md.enc" }));
        StartInDocumentFolder(dialog, CurrentFilePath);

        Gio.File? file;
        // A dismissed or failed dialog throws; both are treated as a silent cancel.
        try { file = await dialog.SaveAsync(this); }
        catch { return; }

        var path = file?.GetPath();
        // A chosen location with no local path, such as a remote one, cannot be written with File
        // APIs, so the user is asked to pick a local folder.
        if (string.IsNullOrEmpty(path))
        {
            SetStatus("Pick a local folder to save the encrypted file.", StatusKind.Notice);
            return;
        }

        try
        {
            var bytes = EncryptionService.Encrypt(_editor.Text ?? "", passphrase);
            await File.WriteAllBytesAsync(path, bytes);
            // The marking steps run only when the unlocked-document rules ask for it for the
            // current path; the encrypted file is written either way.
            if (UnlockedDocuments.ShouldMarkAfterEncrypting(CurrentFilePath))
            {
                BufferFromEncryptedSource = true;
                // The unlocked marker is written only for unsaved edits and only once recovery has
                // started.
                if (_active.IsDirty && Recovery is { IsStarted: true } recovery)
                    recovery.WriteUnlockedMarker(_active.Id);
                PublishMcpDocument();
                PersistSessionDocuments();
                _vm.RefreshCloudState();
            }
            SetStatus(UnlockedDocuments.EncryptedStatus(Path.GetFileName(path)), StatusKind.Notice);
            Analytics?.Track("document_encrypted", null);
        }
        catch (Exception ex)
        {
            SetStatus("Could not encrypt document: " + ex.Message, StatusKind.Notice);
        }
    }

    private async Task ExportHtmlAsync()
    {
        var dialog = FileDialog.New();
        dialog.SetTitle("Export to HTML");
        dialog.SetInitialName(DefaultExportName(".html"));
        dialog.SetFilters(BuildSaveFilters("HTML", new[] { "*.html" }));
        StartInDocumentFolder(dialog, CurrentFilePath);

        Gio.File? file;
        try { file = await dialog.SaveAsync(this); }
        catch { return; }

        var path = file?.GetPath();
        // Unlike encryption and other exports, HTML export returns silently when there is no local
        // path.
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            var html = MarkdownRenderer.RenderExportDocument(_editor.Text ?? "", ExportCss(), null, ExportTitle());
            await File.WriteAllTextAsync(path, html);
            SetStatus("Exported " + Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("export_html", null);
        }
        catch (Exception ex)
        {
            SetStatus("Export failed: " + ex.Message, StatusKind.Notice);
        }
    }

    private async Task FileSaveAsAsync()
    {
        // Captured before any await so the save lands on the tab that started it, even if the user
        // switches tabs while the dialog is open.
        var session = _active;
        // The visual editor holds edits that have not reached the text buffer yet; flushing first
        // keeps them in the saved file.
        if (VisualShowing) await _visual.FlushAsync();
        var text = _editor.Text ?? "";

        var dialog = FileDialog.New();
        dialog.SetTitle("Save Markdown file");
        dialog.SetInitialName(!string.IsNullOrEmpty(session.FilePath)
            ? Path.GetFileName(session.FilePath)
            : !string.IsNullOrEmpty(session.AssignedTitle) ? session.AssignedTitle : "untitled.md");
        dialog.SetFilters(BuildSaveFilters("Markdown", new[] { "*.md" }));
        StartInDocumentFolder(dialog, session.FilePath);

        Gio.File? file;
        try { file = await dialog.SaveAsync(this); }
        catch { return; }

        var path = file?.GetPath();
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            await File.WriteAllTextAsync(path, text);
            session.FilePath = path;
            // A file path now names the document, so the cloud and assigned titles are cleared so
            // they no longer compete with it.
            session.CloudTitle = null;
            session.AssignedTitle = null;
            session.IsDirty = false;
            if (Settings != null)
            {
                Settings.LastFilePath = path;
                Settings.AddRecentFile(path);
                Settings.Save();
                RefreshEveryRecentMenu();
            }
            Recovery?.ClearDocument(session.Id);
            _vm.NoteDocumentSaved(path, session.Id);
            // The active tab may have changed during the dialog; title, search root and the
            // published document belong to whichever tab is showing now.
            if (ReferenceEquals(session, _active))
            {
                Shell?.Search?.UpdateRoot(path);
                UpdateTitle();
                PublishMcpDocument();
            }
            SyncTabStrip();
            PersistSessionDocuments();
            SetStatus("Saved " + Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("file_saved_as", null);
        }
        catch (Exception ex)
        {
            SetStatus("Could not save file: " + ex.Message, StatusKind.Notice);
        }
    }

    private async Task SaveCurrentFileAsync()
    {
        // With no path yet, saving falls through to the save-as dialog.
        if (string.IsNullOrEmpty(CurrentFilePath))
        {
            await FileSaveAsAsync();
            return;
        }

        // Session and path are taken together so a tab switch during the flush cannot write one
        // document's text under another's path.
        var session = _active;
        var path = session.FilePath;
        if (VisualShowing) await _visual.FlushAsync();
        var text = _editor.Text ?? "";

        try
        {
            await File.WriteAllTextAsync(path, text);
            session.IsDirty = false;
            Recovery?.ClearDocument(session.Id);
            _vm.NoteDocumentSaved(path, session.Id);
            SyncTabStrip();
            if (ReferenceEquals(session, _active))
            {
                UpdateTitle();
                PublishMcpDocument();
            }
            SetStatus("Saved " + Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("file_saved", null);
        }
        catch (Exception ex)
        {
            SetStatus("Could not save file: " + ex.Message, StatusKind.Notice);
        }
    }

    private async Task ExportPandocAsync(PandocFormat format)
    {
        // Checked before the dialog opens so the user is not asked for a location that cannot be
        // used.
        if (!PandocExporter.IsPandocAvailable)
        {
            SetStatus("Document export tools are being set up — HTML export works right now.", StatusKind.Notice);
            return;
        }

        var extension = PandocFormatInfo.FileExtension(format);
        var dialog = FileDialog.New();
        dialog.SetTitle("Export");
        dialog.SetInitialName(DefaultExportName("." + extension));
        dialog.SetFilters(BuildSaveFilters(PandocFormatInfo.DisplayName(format), PandocFormatInfo.FilePatterns(format)));
        StartInDocumentFolder(dialog, CurrentFilePath);

        Gio.File? file;
        try { file = await dialog.SaveAsync(this); }
        catch { return; }

        var path = file?.GetPath();
        if (string.IsNullOrEmpty(path))
        {
            SetStatus("Pick a local folder for this export.", StatusKind.Notice);
            return;
        }

        SetStatus("Exporting " + Path.GetFileName(path) + "…", StatusKind.Progress);
        // The document folder is passed along, presumably so relative references in the text
        // resolve from it.
        var result = await PandocExporter.ExportAsync(_editor.Text ?? string.Empty, path, format, DocumentFolder());
        switch (result)
        {
            case PandocExportResult.Success success:
                SetStatus("Exported " + Path.GetFileName(success.OutputPath), StatusKind.Notice);
                // Analytics record only the output format, never the path or content.
                Analytics?.Track("export_completed", new Dictionary<string, object> { ["format"] = PandocFormatInfo.PandocTo(format) });
                break;
            case PandocExportResult.PandocUnavailable:
                SetStatus("Document export tools are being set up — HTML export works right now.", StatusKind.Notice);
                break;
            case PandocExportResult.LatexEngineMissing:
                SetStatus("PDF export needs a LaTeX typesetting engine on this system.", StatusKind.Notice);
                break;
            // A cancelled export clears the progress message rather than reporting anything.
            case PandocExportResult.Cancelled:
                ClearStatus();
                break;
            case PandocExportResult.Failed failed:
                Analytics?.Track("export_failed", new Dictionary<string, object> { ["format"] = PandocFormatInfo.PandocTo(format) });
                // The upload is started without awaiting so the status message appears at once.
                _ = Shell?.Diagnostics?.UploadAutoAsync("export_failed", default);
                SetStatus("Export didn't finish: " + failed.Detail, StatusKind.Notice);
                break;
        }
    }
}
