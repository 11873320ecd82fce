using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Headless command-line entry point — <c>Markdly.exe --render &lt;in.md&gt;
/// [--output|-o &lt;out&gt;] [--format|-t &lt;fmt&gt;]</c> — renders a Markdown file and exits,
/// never instantiating the WPF UI.
///
/// <para>With no <c>--format</c>, or <c>--format html</c>, it renders through the shared
/// <see cref="MarkdownRenderer"/> and writes a self-contained HTML file (<c>mode: "dark"</c>).
/// No dependency.</para>
///
/// <para>Any other format goes through <see cref="PandocExporter"/> and needs Pandoc. If the tools
/// are not available the CLI says so and names the HTML format rather than waiting.</para>
///
/// <para><see cref="IsRenderInvocation"/> is checked by <c>App.OnStartup</c> before any UI exists;
/// <see cref="AttachConsole"/> keeps stdout visible despite <c>OutputType=WinExe</c>.</para>
/// </summary>
public static class CliRunner
{
    /// <summary>The invocation switch — <c>Markdly.exe --render &lt;in.md&gt;</c>.</summary>
    public const string RenderFlag = "--render";

    private const int AttachParentProcess = -1;

    /// <summary>
    /// The single-shot render invocation. Writes the output next to the source (or to
    /// <c>--output</c>). Returns a process exit code (0 ok, 1 usage or input error,
    /// 2 write or export failure).
    /// </summary>
    public static int Run(string[] args)
    {
        // Attach to the parent console so stdout shows. A GUI-subsystem process has no
        // console by default.
        try { AttachConsole(AttachParentProcess); } catch { /* no parent console — fine */ }

        try
        {
            // Sync-over-async at this single CLI surface.
            return Task.Run(() => RunAsync(args)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("markdly: " + ex.Message);
            // An unexpected exception is reported as exit code 2, the same as a write or export
            // failure.
            return 2;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        string? input = null;
        string? output = null;
        var format = "html";

        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Switches ignore case, but option values such as paths keep their case. The format
            // value is lowercased separately.
            switch (a.ToLowerInvariant())
            {
                case RenderFlag:
                    break;

                case "--output":
                case "-o":
                case "--out":
                    if (i + 1 >= args.Length)
                    {
                        return Usage("missing value after " + a);
                    }

                    // The value is taken even if it looks like a flag, so "-o --to" makes "--to"
                    // the output path.
                    output = args[++i];
                    break;

                case "--format":
                case "-t":
                case "--to":
                    if (i + 1 >= args.Length)
                    {
                        return Usage("missing value after " + a);
                    }

                    format = args[++i].ToLowerInvariant();
                    break;

                case "-h":
                case "--help":
                    PrintUsage();
                    return 0;

                default:
                    // Only the first non-flag argument becomes the input. Later ones are ignored
                    // without an error.
                    if (input is null && !a.StartsWith('-'))
                    {
                        input = a;
                    }

                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(input))
        {
            return Usage("no input file given");
        }

        if (!File.Exists(input))
        {
            Console.Error.WriteLine("markdly: file not found: " + input);
            return 1;
        }

        string markdown;
        try
        {
            markdown = await File.ReadAllTextAsync(input).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("markdly: cannot read " + input + ": " + ex.Message);
            return 1;
        }

        // HTML renders in-process; every other format goes through Pandoc.
        if (format == "html")
        {
            // With no -o, the output replaces the input's extension, so "notes.md" becomes
            // "notes.html".
            var outPath = output ?? Path.ChangeExtension(input, ".html");
            var customCss = TryLoadCustomCss();
            // The CLI always renders in dark mode, whatever the app's theme setting.
            var html = MarkdownRenderer.RenderDocument(markdown, customCss, colorScheme: "dark");
            try
            {
                await File.WriteAllTextAsync(outPath, html).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("markdly: cannot write " + outPath + ": " + ex.Message);
                return 2;
            }

            Console.WriteLine("markdly: wrote " + outPath);
            return 0;
        }

        if (!TryParsePandocFormat(format, out var pandocFormat))
        {
            return Usage("unknown format \"" + format + "\" (use one of: html, docx, epub, revealjs, latex, pdf)");
        }

        // By default the output sits next to the input with the format's extension.
        var outFile = output ?? Path.ChangeExtension(input, "." + PandocFormatInfo.FileExtension(pandocFormat));
        // Relative resources such as images resolve against the input's folder, not the current
        // directory.
        var baseDir = Path.GetDirectoryName(Path.GetFullPath(input));
        var result = await PandocExporter.ExportAsync(markdown, outFile, pandocFormat, baseDir)
            .ConfigureAwait(false);

        switch (result)
        {
            case PandocExportResult.Success ok:
                Console.WriteLine("markdly: wrote " + ok.OutputPath);
                return 0;
            case PandocExportResult.PandocUnavailable:
                Console.Error.WriteLine("markdly: export tools are being set up — this format needs the bundled document converter. HTML export works without it (omit --to or use --to html).");
                return 2;
            case PandocExportResult.LatexEngineMissing:
                Console.Error.WriteLine("markdly: PDF export needs a LaTeX engine (pdflatex / xelatex) on PATH. Try --to html or --to docx instead.");
                return 2;
            case PandocExportResult.Failed fail:
                Console.Error.WriteLine("markdly: export failed: " + fail.Detail);
                return 2;
            // Any other result type ends up here as "cancelled" with exit code 2.
            default:
                Console.Error.WriteLine("markdly: export was cancelled.");
                return 2;
        }
    }

    /// <summary>
    /// Maps a <c>--format</c> token to a <see cref="PandocFormat"/>, accepting a few common
    /// spellings for each format.
    /// </summary>
    private static bool TryParsePandocFormat(string token, out PandocFormat format)
    {
        switch (token)
        {
            case "docx":
            case "word":
                format = PandocFormat.Docx;
                return true;
            case "epub":
                format = PandocFormat.Epub;
                return true;
            case "revealjs":
            case "reveal":
            case "slides":
                format = PandocFormat.RevealJs;
                return true;
            case "latex":
            case "tex":
                format = PandocFormat.Latex;
                return true;
            case "pdf":
                format = PandocFormat.Pdf;
                return true;
            default:
                // The out value on failure is a placeholder; callers must check the return value.
                format = PandocFormat.Html;
                return false;
        }
    }

    private static string? TryLoadCustomCss()
    {
        try
        {
            if (File.Exists(AppPaths.CustomCssFile))
            {
                var css = File.ReadAllText(AppPaths.CustomCssFile);
                // A whitespace-only file counts as no custom CSS.
                return string.IsNullOrWhiteSpace(css) ? null : css;
            }
        }
        catch { /* best-effort */ }

        return null;
    }

    private static int Usage(string problem)
    {
        Console.Error.WriteLine("markdly: " + problem);
        PrintUsage();
        return 1;
    }

    private static void PrintUsage()
    {
        Console.Error.WriteLine(
            "Usage: Markdly.exe --render <in.md> [-o <out>] [--to <format>]\n" +
            "\n" +
            "  --render <in.md>          Render a Markdown file headlessly and exit.\n" +
            "  -o, --out <path>          Output path. Defaults next to the input with the\n" +
            "                            format's extension (e.g. in.html, in.docx).\n" +
            "  --to, -t <format>         Output format. One of:\n" +
            "                              html      (default, in-process, no dependencies)\n" +
            "                              docx      Word document       (pandoc)\n" +
            "                              epub      EPUB e-book          (pandoc)\n" +
            "                              revealjs  Reveal.js slides     (pandoc)\n" +
            "                              latex     LaTeX source         (pandoc)\n" +
            "                              pdf       PDF (needs a LaTeX engine on PATH)\n" +
            "  -h, --help                Show this help.\n" +
            "\n" +
            "Examples:\n" +
            "  Markdly.exe --render notes.md\n" +
            "  Markdly.exe --render notes.md -o notes.html\n" +
            "  Markdly.exe --render notes.md --to docx\n" +
            "  Markdly.exe --render notes.md --to revealjs -o deck.html");
    }

    public static bool IsRenderInvocation(string[] args) =>
        args.Length > 0 && args.Any(a => string.Equals(a, RenderFlag, StringComparison.OrdinalIgnoreCase));

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);
}
