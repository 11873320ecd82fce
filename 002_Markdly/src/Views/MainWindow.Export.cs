/*
 * Exports the editor's current text either as a standalone HTML file rendered in-process or, for
 * other formats, through the Pandoc exporter. Both paths open a save dialog that starts in the
 * document's folder, report the outcome on the status line and record an analytics event on
 * success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gtk;
using Markdly.Models;
using Markdly.Services;
using Task = System.Threading.Tasks.Task;

namespace Markdly.Views;

public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    /// <summary>
    /// HTML export needs no external tool; it renders the text with the export stylesheet and
    /// title, writes the file, and reports any exception as a status message.
    /// </summary>
    private async Task ExportHtmlAsync()
    {
        var dialog = FileDialog.New();
        dialog.SetTitle("Export to HTML");
        dialog.SetInitialName(DefaultExportName(".html"));
        dialog.SetFilters(BuildSaveFilters("HTML", new[] { "*.html", "*.htm" }));
        StartInDocumentFolder(dialog, CurrentFilePath);

        Gio.File? file;
        // Any exception from the dialog, such as a dismissed dialog, ends the export without a
        // status message.
        try { file = await dialog.SaveAsync(this); }
        catch { return; }

        var path = file?.GetPath();
        // A chosen location with no local path ends silently here, whereas the Pandoc path
        // explains it to the user.
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            var html = MarkdownRenderer.RenderExportDocument(_editor.Text ?? "", ExportCss(), null, ExportTitle());
            await File.WriteAllTextAsync(path, html);
            SetStatus("Exported " + Path.GetFileName(path), StatusKind.Notice);
            Analytics?.Track("export_completed", new Dictionary<string, object> { ["format"] = "Html" });
        }
        catch (Exception ex)
        {
            SetStatus("Export failed: " + ex.Message, StatusKind.Notice);
        }
    }

    private async Task ExportPandocAsync(PandocFormat format)
    {
        // Checked before the dialog so the user is not asked for a file that cannot be produced;
        // the exporter's own unavailable result is still handled below.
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

        // This progress status stays visible if the result matches none of the cases below.
        SetStatus("Exporting " + Path.GetFileName(path) + "…", StatusKind.Progress);
        var result = await PandocExporter.ExportAsync(_editor.Text ?? string.Empty, path, format, DocumentFolder());
        switch (result)
        {
            case PandocExportResult.Success success:
                SetStatus("Exported " + Path.GetFileName(success.OutputPath), StatusKind.Notice);
                Analytics?.Track("export_completed", new Dictionary<string, object> { ["format"] = PandocFormatInfo.PandocTo(format) });
                break;
            case PandocExportResult.PandocUnavailable:
                SetStatus("Document export tools are being set up — HTML export works right now.", StatusKind.Notice);
                break;
            case PandocExportResult.LatexEngineMissing:
                SetStatus("PDF export needs a LaTeX typesetting engine on this system.", StatusKind.Notice);
                break;
            case PandocExportResult.Cancelled:
                // A cancelled export removes the progress message instead of reporting anything.
                ClearStatus();
                break;
            case PandocExportResult.Failed failed:
                Analytics?.Track("export_failed", new Dictionary<string, object> { ["format"] = PandocFormatInfo.PandocTo(format) });
                // The diagnostics upload is started without being awaited, so the status update
                // does not wait on it.
                _ = Shell?.Diagnostics?.UploadAutoAsync("export_failed");
                SetStatus("Export didn't finish: " + failed.Detail, StatusKind.Notice);
                break;
        }
    }
}
