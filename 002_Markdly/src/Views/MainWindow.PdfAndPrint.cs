/*
 * Adds PDF export and printing to the main window. Both follow the same sequence: render the
 * editor text off-screen using the document's folder, CSS and title, pass that view to a service,
 * release the view whatever happens, then turn the service's result into a status message. Only
 * export first asks for a save location.
 */
using Gtk;
using Markdly.Services;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Markdly.Views;

public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    /// <summary>
    /// Asks for a target file, renders the document off-screen and writes it out as PDF.
    /// A dismissed dialog ends the export quietly.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        // The save dialog opens in the current document's folder with a default name ending in
        // .pdf.
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Export to PDF");
        dialog.SetInitialName(DefaultExportName(".pdf"));
        dialog.SetFilters(BuildSaveFilters("PDF", new[] { "*.pdf" }));
        StartInDocumentFolder(dialog, CurrentFilePath);

        Gio.File? target;
        try {
            target = await dialog.SaveAsync(this);
        } catch {
            return;
        }

        string? path = target?.GetPath();
        // GetPath gives null for a file with no local path, so such a choice stops the export with
        // a notice instead.
        if (string.IsNullOrEmpty(path)) {
            SetStatus("Pick a local folder for this export.", StatusKind.Notice);
            return;
        }

        SetStatus("Exporting " + Path.GetFileName(path) + "…", StatusKind.Progress);
        // A null editor text is rendered as an empty document. A null view means rendering
        // couldn't be prepared, and nothing is written.
        var view = await ExportDocumentView.LoadAsync(_editor.Text ?? string.Empty, DocumentFolder(), ExportCss(), ExportTitle());
        if (view is null) {
            SetStatus("Couldn't prepare the document for export — try again in a moment.", StatusKind.Notice);
            return;
        }

        PdfExportService.Result result;
        try {
            result = await PdfExportService.ExportAsync(view, path);
        } finally {
            ExportDocumentView.Release(view);
        }

        switch (result) {
            case PdfExportService.Result.Success success:
                SetStatus("Exported " + Path.GetFileName(success.OutputPath), StatusKind.Notice);
                Analytics?.Track("export_completed", new Dictionary<string, object> { ["format"] = "pdf" });
                break;
            case PdfExportService.Result.PreviewUnavailable:
                SetStatus("PDF export isn't available on this system.", StatusKind.Notice);
                break;
            case PdfExportService.Result.Failed failed:
                Analytics?.Track("export_failed", new Dictionary<string, object> { ["format"] = "pdf" });
                // The diagnostics upload is started but not awaited, so the failure message
                // appears without waiting for it.
                _ = Shell?.Diagnostics?.UploadAutoAsync("export_failed");
                SetStatus("Export didn't finish: " + failed.Detail, StatusKind.Notice);
                break;
        }
    }

    /// <summary>
    /// Renders the document off-screen and hands it to the system print dialog.
    /// </summary>
    private async Task PrintDocumentAsync()
    {
        SetStatus("Preparing the document…", StatusKind.Progress);
        var view = await ExportDocumentView.LoadAsync(_editor.Text ?? string.Empty, DocumentFolder(), ExportCss(), ExportTitle());
        if (view is null) {
            SetStatus("Couldn't prepare the document to print — try again in a moment.", StatusKind.Notice);
            return;
        }

        PrintService.Result result;
        try {
            result = await PrintService.PrintAsync(view, this);
        } finally {
            // The view is released here too, after the print dialog's result arrives, even if
            // PrintAsync throws.
            ExportDocumentView.Release(view);
        }

        switch (result) {
            case PrintService.Result.Success:
                SetStatus("Sent to the printer.", StatusKind.Notice);
                Analytics?.Track("document_printed", null);
                break;
            case PrintService.Result.Cancelled:
                // A cancelled print clears the "Preparing…" progress message instead of leaving it
                // showing.
                ClearStatus();
                break;
            case PrintService.Result.PreviewUnavailable:
                SetStatus("Printing isn't available on this system — try Export ▸ PDF instead.", StatusKind.Notice);
                break;
            case PrintService.Result.Failed:
                SetStatus("Couldn't open the print dialog — try Export ▸ PDF instead.", StatusKind.Notice);
                break;
        }
    }
}
