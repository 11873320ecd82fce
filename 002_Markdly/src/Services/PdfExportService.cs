using Gtk;
using WebKit;
using PrintOperation = WebKit.PrintOperation;
using Task = System.Threading.Tasks.Task;

namespace Markdly.Services;

/// <summary>
/// Renders a loaded <see cref="WebView"/> document to a PDF at an exact path via WebKitGTK's
/// <see cref="PrintOperation"/>, printing to GTK's virtual PDF-capable printer without a dialog.
///
/// The link list (URL, text, color) is read from the live DOM before printing, and link annotations are
/// added to the finished PDF by <see cref="PdfLinks"/>.
/// </summary>
public static class PdfExportService
{
    public abstract record Result
    {
        public sealed record Success(string OutputPath) : Result;
        public sealed record PreviewUnavailable() : Result;
        public sealed record Failed(string Detail) : Result;
    }

    // Long enough that a slow machine isn't mistaken for a failure, short enough that a print operation
    // that never reports back can't wedge the export forever.
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(30);

    // Cached once a file destination has been found.
    private static string? _fileDestination;

    /// <summary>
    /// Renders the already-loaded document of <paramref name="webView"/> to <paramref name="outputPath"/>,
    /// overwriting any existing file. Returns <see cref="Result.PreviewUnavailable"/> when the print
    /// operation can't be set up, and <see cref="Result.Failed"/> for every other failure, including a
    /// missing PDF destination.
    /// </summary>
    public static async Task<Result> ExportAsync(WebView webView, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(webView);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);

        string absolutePath;
        // Resolving to an absolute path up front matters because the file URI built below needs an
        // absolute path.
        try { absolutePath = Path.GetFullPath(outputPath); }
        catch (Exception ex) { return new Result.Failed($"Couldn't resolve the output path: {ex.Message}"); }

        try
        {
            string? directory = Path.GetDirectoryName(absolutePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }
        catch (Exception ex) { return new Result.Failed($"Couldn't prepare the output folder: {ex.Message}"); }

        string? destination = ResolveFileDestination();
        if (string.IsNullOrEmpty(destination))
            return new Result.Failed("PDF export isn't available on this system.");

        PrintOperation op;
        try
        {
            PrintSettings settings = PrintSettings.New();
            // Print to the virtual file printer, writing a PDF at the output path.
            settings.SetPrinter(destination);
            settings.Set("output-uri", new Uri(absolutePath).AbsoluteUri);
            settings.Set("output-file-format", "pdf");

            PageSetup pageSetup = PrintPaper.Create();

            op = PrintOperation.New(webView);
            op.SetPrintSettings(settings);
            op.SetPageSetup(pageSetup);
        }
        catch (Exception)
        {
            return new Result.PreviewUnavailable();
        }

        // Extract links BEFORE Print() fires, only the live webView can answer this. Best-effort: a failed
        // JS eval just ships a link-less PDF.
        IReadOnlyList<PdfLinks.Link> links = [];
        try
        {
            JavaScriptCore.Value result = await webView.EvaluateJavascriptAsync(
                """
                (function () {
                    var out = [];
                    var anchors = document.querySelectorAll('a[href]');
                    for (var i = 0; i < anchors.length; i++) {
                        var a = anchors[i];
                        if (a.closest('svg')) { continue; }
                        if (a.protocol !== 'http:' && a.protocol !== 'https:' && a.protocol !== 'mailto:') { continue; }
                        var text = (a.textContent || '').replace(/\s+/g, '');
                        if (!text) { continue; }
                        out.push({ url: a.href, text: text, color: getComputedStyle(a).color });
                    }
                    return JSON.stringify(out);
                })()
                """);
            links = PdfLinks.Read(result is not null && result.IsString() ? result.ToString() : null);
        }
        catch (Exception)
        {
        }

        // Continuations run asynchronously so the awaiting code does not resume inside the GTK
        // signal handler.
        TaskCompletionSource<(bool ok, string? error)> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySetResult ignores a second signal, so if both finished and failed fire, the first one
        // wins.
        void OnFinished(PrintOperation sender, EventArgs args) => tcs.TrySetResult((true, null));
        void OnFailed(PrintOperation sender, PrintOperation.FailedSignalArgs args) => tcs.TrySetResult((false, args.Error?.Message));

        op.OnFinished += OnFinished;
        op.OnFailed += OnFailed;

        try
        {
            op.Print();
        }
        catch (Exception ex)
        {
            // On this path no signal will ever arrive, so the handlers are detached here because
            // the finally block below is never reached.
            op.OnFinished -= OnFinished;
            op.OnFailed -= OnFailed;
            return new Result.Failed($"Couldn't start the PDF render: {ex.Message}");
        }

        (bool ok, string? error) printed;
        try
        {
            // On timeout the print operation is not cancelled. Only the wait stops, and the
            // handlers are removed so a late signal does nothing.
            printed = await tcs.Task.WaitAsync(PrintTimeout);
        }
        catch (TimeoutException)
        {
            // Neither OnFinished nor OnFailed fired in time.
            printed = (false, null);
        }
        finally
        {
            op.OnFinished -= OnFinished;
            op.OnFailed -= OnFailed;
        }

        if (!printed.ok)
            return new Result.Failed(string.IsNullOrEmpty(printed.error)
                ? "The preview engine couldn't render the document to PDF."
                : $"The preview engine couldn't render the document to PDF: {printed.error}");

        // Confirm a real, non-empty file exists on disk before calling it a success.
        try
        {
            if (!File.Exists(absolutePath) || new FileInfo(absolutePath).Length == 0)
                return new Result.Failed("The PDF came back empty.");
        }
        catch { }

        if (links.Count > 0)
        {
            // Adding link annotations rewrites the PDF on a worker thread so the GTK main thread
            // stays responsive. Any exception it throws reaches the caller.
            await Task.Run(() => PdfLinks.Add(absolutePath, links));
        }

        return new Result.Success(absolutePath);
    }

    /// <summary>
    /// Resolves the name of a virtual printer that accepts PDF, found by enumerating GTK's printers rather
    /// than hardcoding a name.
    /// </summary>
    private static string? ResolveFileDestination()
    {
        // Only a found name is cached. A failed lookup is retried on the next export.
        if (!string.IsNullOrEmpty(_fileDestination))
            return _fileDestination;

        try
        {
            string? found = null;
            global::Gtk.Functions.EnumeratePrinters(destination =>
            {
                if (!destination.GetIsVirtual() || !destination.GetAcceptsPdf())
                    return false;
                string name = destination.GetName();
                if (string.IsNullOrEmpty(name))
                    return false;
                found = name;
                // Returning true stops the enumeration at the first qualifying printer. The final
                // true argument makes the call wait until enumeration has finished, so found is
                // set before it is read.
                return true;
            }, true);

            if (!string.IsNullOrEmpty(found))
                _fileDestination = found;
            return _fileDestination;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
