using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Markdly.Services;

public static class PandocFormatInfo
{
    public static string DisplayName(this PandocFormat format) => format switch
    {
        PandocFormat.Docx => "Word document (.docx)",
        PandocFormat.Epub => "EPUB e-book (.epub)",
        PandocFormat.Html => "HTML page (.html)",
        PandocFormat.RevealJs => "Reveal.js slides (.html)",
        PandocFormat.Latex => "LaTeX source (.tex)",
        PandocFormat.Pdf => "PDF (.pdf)",
        _ => format.ToString(),
    };

    /// <summary>
    /// Reveal.js and HTML both save as .html, so the extension alone does not tell the two apart.
    /// </summary>
    public static string FileExtension(this PandocFormat format) => format switch
    {
        PandocFormat.Docx => "docx",
        PandocFormat.Epub => "epub",
        PandocFormat.Html => "html",
        PandocFormat.RevealJs => "html",
        PandocFormat.Latex => "tex",
        PandocFormat.Pdf => "pdf",
        _ => "out",
    };

    /// <summary>
    /// Formats not listed fall back to HTML output, while their extension falls back to "out".
    /// </summary>
    public static string PandocTo(this PandocFormat format) => format switch
    {
        PandocFormat.Docx => "docx",
        PandocFormat.Epub => "epub",
        PandocFormat.Html => "html5",
        PandocFormat.RevealJs => "revealjs",
        PandocFormat.Latex => "latex",
        PandocFormat.Pdf => "pdf",
        _ => "html5",
    };

    public static string FileDialogFilter(this PandocFormat format)
    {
        var extension = format.FileExtension();
        return format switch
        {
            PandocFormat.Docx => $"Word document (*.{extension})|*.{extension}|All files (*.*)|*.*",
            PandocFormat.Epub => $"EPUB e-book (*.{extension})|*.{extension}|All files (*.*)|*.*",
            PandocFormat.Html => $"HTML page (*.{extension})|*.{extension}|All files (*.*)|*.*",
            PandocFormat.RevealJs => $"Reveal.js slides (*.{extension})|*.{extension}|All files (*.*)|*.*",
            PandocFormat.Latex => $"LaTeX source (*.{extension})|*.{extension}|All files (*.*)|*.*",
            PandocFormat.Pdf => $"PDF (*.{extension})|*.{extension}|All files (*.*)|*.*",
            _ => "All files (*.*)|*.*",
        };
    }

    /// <summary>
    /// Standalone makes the converter emit a complete file instead of a fragment; the slide theme
    /// is passed as a template variable.
    /// </summary>
    public static IReadOnlyList<string> ExtraArgs(this PandocFormat format) => format switch
    {
        PandocFormat.RevealJs => ["--standalone", "-V", "theme=white"],
        PandocFormat.Html => ["--standalone"],
        PandocFormat.Latex => ["--standalone"],
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Only PDF needs a LaTeX engine; the check happens before the converter is started.
    /// </summary>
    public static bool NeedsLatexEngine(this PandocFormat format) => format == PandocFormat.Pdf;

    /// <summary>The save dialog's patterns for the format.</summary>
    public static string[] FilePatterns(this PandocFormat format) => ["*." + format.FileExtension()];
}

/// <summary>Typed result of a Pandoc-backed export.</summary>
public abstract record PandocExportResult
{
    public sealed record Success(string OutputPath) : PandocExportResult;
    public sealed record PandocUnavailable : PandocExportResult;
    public sealed record LatexEngineMissing : PandocExportResult;
    public sealed record Cancelled : PandocExportResult;
    /// <summary>
    /// <paramref name="Detail"/> is the converter's error output with "pandoc"
    /// replaced by a neutral term (see <see cref="PandocExporter.FailureDetail"/>),
    /// or the message of an exception raised while running it.
    /// </summary>
    public sealed record Failed(string Detail) : PandocExportResult;
}

/// <summary>Drives a user-supplied Pandoc: discovery, argument construction,
/// and subprocess invocation. Markdly redistributes nothing and never upgrades
/// or co-installs Pandoc.</summary>
public static class PandocExporter
{
    /// <summary>
    /// Runs the full search on every read; nothing is cached, so installing or removing the
    /// converter takes effect at once.
    /// </summary>
    public static bool IsPandocAvailable => LocatePandoc() is not null;

    /// <summary>Finds a pandoc.exe: a copy next to the app (directly, or in a
    /// pandoc or tools subfolder), then PATH.</summary>
    public static string? LocatePandoc()
    {
        // Linux has no .exe suffix on the executable (Debian's pandoc is /usr/bin/pandoc).
        var PandocExe = OperatingSystem.IsWindows() ? "pandoc.exe" : "pandoc";
        var baseDir = AppContext.BaseDirectory;
        // Copies next to the app win over PATH, in this order.
        var candidates = new[]
        {
            Path.Combine(baseDir, PandocExe),
            Path.Combine(baseDir, "pandoc", PandocExe),
            Path.Combine(baseDir, "tools", PandocExe),
        };
        foreach (var candidate in candidates)
        {
            // A bad path or access error skips that candidate rather than ending the search.
            try { if (File.Exists(candidate)) { return candidate; } }
            catch { }
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Split already drops empty entries; this also skips entries that are only
                // whitespace.
                if (string.IsNullOrWhiteSpace(dir)) { continue; }
                var candidate = Path.Combine(dir, PandocExe);
                if (File.Exists(candidate)) { return candidate; }
            }
            catch { }
        }
        return null;
    }

    /// <summary>Whether a LaTeX engine Pandoc can drive for PDF export
    /// (pdflatex, xelatex, lualatex or tectonic) is on PATH.</summary>
    public static bool IsLatexEngineAvailable()
    {
        // Only PATH is searched, not the app folder, unlike the converter lookup.
        string[] engines = ["pdflatex.exe", "xelatex.exe", "lualatex.exe", "tectonic.exe"];
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(dir)) { continue; }
            foreach (var engine in engines)
            {
                try { if (File.Exists(Path.Combine(dir, OperatingSystem.IsWindows() ? engine : engine[..^4]))) { return true; } }
                catch { }
            }
        }
        return false;
    }

    public static async Task<PandocExportResult> ExportAsync(
        string markdown, string outputPath, PandocFormat format, string? documentFolder = null)
    {
        var pandoc = LocatePandoc();
        if (pandoc is null)
        {
            return new PandocExportResult.PandocUnavailable();
        }
        // The engine check runs before the converter starts, so a missing engine gets its own
        // result instead of converter stderr.
        if (format.NeedsLatexEngine() && !IsLatexEngineAvailable())
        {
            return new PandocExportResult.LatexEngineMissing();
        }
        return await RunAsync(pandoc, markdown, outputPath, format, documentFolder).ConfigureAwait(false);
    }

    /// <summary>Pandoc's trimmed stderr with "pandoc"/"pandoc.exe" reworded as
    /// "the converter", or a generic message with the exit code when stderr
    /// is blank.</summary>
    internal static string FailureDetail(string stderr, int exitCode)
    {
        // Blank stderr gives a generic message; for example exit code 1 gives "The converter
        // stopped (code 1).".
        if (string.IsNullOrWhiteSpace(stderr))
        {
            return $"The converter stopped (code {exitCode}).";
        }
        return System.Text.RegularExpressions.Regex.Replace(
            stderr.Trim(),
            @"\bpandoc(\.exe)?\b",
            "the converter",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    internal static async Task<PandocExportResult> RunAsync(
        string pandoc, string markdown, string outputPath, PandocFormat format, string? documentFolder = null)
    {
        try
        {
            // Pandoc resolves relative paths against its working directory and
            // reads the markdown from standard input, so it runs from the
            // document's folder; the output path is made absolute first.
            outputPath = Path.GetFullPath(outputPath);
            var start = new ProcessStartInfo
            {
                FileName = pandoc,
                // Every argument passes as its own ArgumentList element, never
                // as one quoted arguments string.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                CreateNoWindow = true,
            };
            // A missing or absent folder leaves the working directory unset, so relative image
            // paths resolve against the process default.
            if (!string.IsNullOrEmpty(documentFolder) && Directory.Exists(documentFolder))
            {
                start.WorkingDirectory = documentFolder;
            }
            start.ArgumentList.Add("-f");
            start.ArgumentList.Add("markdown");
            start.ArgumentList.Add("-t");
            start.ArgumentList.Add(format.PandocTo());
            start.ArgumentList.Add("-o");
            start.ArgumentList.Add(outputPath);
            foreach (var arg in format.ExtraArgs())
            {
                start.ArgumentList.Add(arg);
            }

            using var process = new Process { StartInfo = start };
            process.Start();
            // Drain both stdout and stderr while the process runs, so a full
            // pipe buffer cannot stall it.
            var stderrTask = process.StandardError.ReadToEndAsync();
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            try
            {
                // An IOException here is ignored because the process may exit early and close its
                // input; the exit code and stderr then carry the failure.
                await process.StandardInput.WriteAsync(markdown ?? "").ConfigureAwait(false);
            }
            catch (IOException) { }
            finally
            {
                // Closing stdin signals end of input; without it the converter waits for more and
                // never exits.
                try { process.StandardInput.Close(); } catch (IOException) { }
            }

            // The exit code is read only after the process has exited.
            await process.WaitForExitAsync().ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            await stdoutTask.ConfigureAwait(false);
            if (process.ExitCode == 0)
            {
                return new PandocExportResult.Success(outputPath);
            }
            return new PandocExportResult.Failed(FailureDetail(stderr, process.ExitCode));
        }
        catch (Exception ex)
        {
            // Start failures and other exceptions become a Failed result instead of being thrown
            // to the caller.
            return new PandocExportResult.Failed(ex.Message);
        }
    }

    private static Assembly ThisAssembly => typeof(PandocExporter).Assembly;

    /// <summary>
    /// Listing order is the order the formats are offered in.
    /// </summary>
    public static readonly PandocFormat[] AllFormats =
    [
        PandocFormat.Docx,
        PandocFormat.Epub,
        PandocFormat.Html,
        PandocFormat.RevealJs,
        PandocFormat.Latex,
        PandocFormat.Pdf,
    ];
}
