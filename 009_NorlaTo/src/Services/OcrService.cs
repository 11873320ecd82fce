using System.Diagnostics;
using TalviDex;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Local text recognition by shelling out to the host's tesseract
/// command-line tool. A bundled copy of the engine is preferred when it
/// carries English data; otherwise the command is looked up on PATH.
///
/// Pixels never leave the machine: the only signal sent is one aggregate
/// success/failure event per run — never the recognized text or the image.
///
/// Hard line breaks in the reading are kept, except where a single link
/// was wrapped over several lines; tesseract's word boxes let the shared
/// assembler re-join those.
/// </summary>
public static class OcrService
{
    private const string ToolName = "tesseract";

    /// <summary>
    /// Assembler options used for every run: a link re-joined across a
    /// wrap gets a space inserted where the engine broke the line.
    /// </summary>
    internal static readonly OcrTextAssembler.Options AssemblerOptions =
        new() { JoinSpacesInsideLinks = true };

    /// <summary>
    /// The engine command — the absolute path of the bundled copy when
    /// one is found and reports English data, else plain "tesseract" for
    /// the PATH lookup. Probed once.
    /// </summary>
    private static string? _bundled;
    private static bool _bundledProbed;
    private static readonly object ProbeLock = new();

    private static string Command
    {
        get
        {
            lock (ProbeLock)
            {
                if (!_bundledProbed)
                {
                    // The flag is set before probing, so the bundled engine is checked at most
                    // once per process, even when the probe fails or times out. The lock makes
                    // concurrent first callers wait for that single probe rather than start their
                    // own.
                    _bundledProbed = true;
                    string resolved = ToolResolver.Resolve(ToolName);
                    // Only a rooted result from the resolver counts as a bundled copy. A bare name
                    // falls through with _bundled left null.
                    if (Path.IsPathRooted(resolved))
                    {
                        // A bundled engine that does not report English
                        // data is dropped in favour of the PATH lookup.
                        if (ReportsEnglish(resolved)) _bundled = resolved;
                        else Log.Warn("Bundled OCR engine at " + resolved + " did not report English data; falling back to PATH.");
                    }
                }
                // A null _bundled means no bundled copy was kept, so the bare tool name is
                // returned and the operating system resolves it on PATH when the process starts.
                return _bundled ?? ToolName;
            }
        }
    }

    /// Is a tesseract command available (the bundled copy, or one on
    /// PATH)? Deliberately NOT an English-data probe.
    public static bool Available
    {
        get
        {
            string c = Command;
            // A rooted command exists only if the bundled copy passed its English probe, so it
            // needs no further lookup.
            return Path.IsPathRooted(c) || OnPath(c);
        }
    }

    /// Does the engine that RunAsync would use carry the English data
    /// set? A bundled copy is only kept after it reported English, so it
    /// counts as ready; a PATH copy is probed.
    public static bool EnglishAvailable
    {
        get
        {
            string c = Command;
            if (Path.IsPathRooted(c))
                return true;
            // The PATH copy is probed again on every read, which launches the engine each time.
            // Only the bundled result is cached.
            return OnPath(c) && ReportsEnglish(c);
        }
    }

    private static bool ReportsEnglish(string command)
    {
        try
        {
            ProcessStartInfo psi = new()
            {
                FileName = command,
                Arguments = "--list-langs",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process? p = Process.Start(psi);
            // Start may return null instead of throwing, and that is treated as no English data.
            if (p is null) return false;
            // Both streams are drained asynchronously and every wait is
            // bounded, so a hung engine cannot hang the probe.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync();
            Task<string> stderr = p.StandardError.ReadToEndAsync();
            // The probe gets five seconds to exit. On timeout the tree is killed and English is
            // reported as absent.
            if (!p.WaitForExit(5000))
            {
                Log.Warn("OCR engine probe timed out for " + command + ".");
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            // The language list may land on either stream depending on
            // the build, so both are searched for "eng".
            if (!Task.WaitAll([stdout, stderr], 2000))
                return false;
            // Lines are trimmed before comparison, so a carriage return or stray padding still
            // matches. Names that only contain "eng", such as other packs, do not count.
            return (stdout.Result + "\n" + stderr.Result)
                    .Split('\n')
                    .Any(l => l.Trim() == "eng");
        }
        catch (Exception ex)
        {
            // Any launch failure, for example a missing file, counts as no English data rather
            // than propagating.
            Log.Warn("OCR engine probe failed for " + command + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs tesseract against one PNG and returns the joined text. Safe
    /// to call off the GTK main thread. The caller owns the clipboard /
    /// toast handling via <see cref="CopyTextToClipboard"/>.
    /// </summary>
    public static async Task<OcrResult> RunAsync(
        string imagePath, OcrTrigger trigger, CancellationToken ct = default)
    {
        // Resolved on a background thread: the first resolution may
        // verify the bundled engine or query PATH (a probe process),
        // which must not land on the GTK main-thread continuation.
        string cmd = await Task
            .Run(() => Command)
            .ConfigureAwait(false);

        // A bare command name must be found on PATH.
        if (!Path.IsPathRooted(cmd) && !OnPath(cmd))
        {
            // Reported as NotInstalled, which is distinct from a present engine that lacks
            // language data.
            Log.Warn("No OCR engine found — OCR unavailable.");
            return new OcrResult(OcrStatus.NotInstalled, null);
        }

        // Output files go to the system temp dir under a base name that
        // is unique per run, so concurrent runs never collide.
        string tmp = Path.GetTempPath();
        // The "N" format gives 32 hex digits with no hyphens. Tesseract appends .txt and .tsv to
        // this base itself.
        string outBase = Path.Combine(tmp, $"norlato-ocr-{Guid.NewGuid():N}");

        Process? proc = null;
        try
        {
            ProcessStartInfo psi = new()
            {
                FileName = cmd,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            // ArgumentList passes each value as one argument, so image or temp paths that contain
            // spaces are not split.
            psi.ArgumentList.Add(imagePath);
            psi.ArgumentList.Add(outBase);
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("tessedit_create_txt=1");
            // Tab-separated layout output carries the word boxes the
            // link assembler needs; the .txt stays for both the
            // undecodable-TSV fallback and the sanity check that the
            // engine ran at all.
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("tessedit_create_tsv=1");

            proc = Process.Start(psi);
            if (proc is null)
                return new OcrResult(OcrStatus.ProcessError, null,
                    "Couldn't start the OCR engine.");

            // The engine's own failure text (missing language pack,
            // unreadable image) rides stderr; it becomes the reason.
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            // stdout is drained so a full pipe can never stall the
            // engine; its content is not used.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            // If cancellation fires here, the catch below kills the engine. The read tasks share
            // the same token.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            string stderr = (await stderrTask.ConfigureAwait(false)).Trim();
            await stdoutTask.ConfigureAwait(false);

            string txtFile = outBase + ".txt";
            // An exit code of 0 with no .txt file still counts as a failure, because the .txt is
            // the proof that the engine ran.
            if (proc.ExitCode != 0 || !File.Exists(txtFile))
            {
                if (LooksLikeMissingLanguage(stderr))
                {
                    Log.Warn($"OCR missing language data: {stderr}");
                    return new OcrResult(OcrStatus.MissingLanguageData, null,
                        stderr);
                }
                Log.Warn($"OCR process error (exit {proc.ExitCode}): {stderr}");
                return new OcrResult(OcrStatus.ProcessError, null,
                    string.IsNullOrEmpty(stderr)
                        ? $"The OCR engine exited with code {proc.ExitCode}." : stderr);
            }

            // Word boxes with block/paragraph structure: the real
            // signal that decides which hard breaks are the engine's
            // wrap of one long link rather than the user's own.
            string tsvFile = outBase + ".tsv";
            // A missing or unparseable .tsv yields null, which selects the plain-text path below.
            List<OcrTextAssembler.Line>? lines = File.Exists(tsvFile)
                ? ParseTsv(await File.ReadAllLinesAsync(tsvFile, ct)
                    .ConfigureAwait(false))
                : null;

            int joinedBreaks = 0;
            bool singleLink = false;
            string text;
            if (lines is not null)
            {
                var r = Assemble(lines);
                // Surrounding whitespace is trimmed, so a reading made only of blanks ends up as
                // NoText.
                text = r.Text.Trim();
                joinedBreaks = r.JoinedLinkBreaks;
                singleLink = r.IsSingleLink;
            }
            else
            {
                // Without readable word boxes the plain-text reading is
                // copied as is, with no guessing at hard breaks.
                Log.Warn("OCR word boxes unreadable; copying the plain-text reading.");
                text = (await File.ReadAllTextAsync(txtFile, ct).ConfigureAwait(false))
                    .Trim();
            }

            // One aggregate, content-free event per run — counts and
            // the source only.
            Analytics.Track("ocr_extracted", new Dictionary<string, object>
            {
                ["source"] = "local",
                ["trigger"] = trigger switch
                {
                    OcrTrigger.Hotkey => "hotkey",
                    OcrTrigger.Library => "library",
                    _ => "editor"
                },
                ["char_count"] = text.Length,
                ["link_breaks_joined"] = joinedBreaks,
                ["single_link"] = singleLink
            });
            // The event is tracked before this check, so runs that read nothing are counted too.
            // Text that is empty after trimming becomes NoText, not Success.
            return string.IsNullOrEmpty(text)
                ? new OcrResult(OcrStatus.NoText, null)
                : new OcrResult(OcrStatus.Success, text,
                    IsSingleLink: singleLink);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree so a cancelled run cannot keep writing into the temp
            // files the finally block is about to delete.
            try { if (proc is not null && !proc.HasExited) proc.Kill(entireProcessTree: true); }
            catch { /*best effort*/ }
            return new OcrResult(OcrStatus.ProcessError, null,
                "OCR was cancelled.");
        }
        catch (Exception ex)
        {
            Log.Warn("OCR failed: " + ex.Message);
            return new OcrResult(OcrStatus.ProcessError, null, ex.Message);
        }
        finally
        {
            // Best-effort cleanup of the output files tesseract wrote.
            // Never throws.
            try { proc?.Dispose(); } catch { }
            // Cleanup also runs after cancellation and errors. Because the base name is unique per
            // run, only this run's files are removed.
            foreach (string ext in new[] { ".txt", ".tsv" })
            {
                try
                {
                    string file = outBase + ext;
                    if (File.Exists(file)) File.Delete(file);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// One text line gathered from tesseract's TSV word rows (level 5),
    /// with the pixel bounds of all its words.
    /// </summary>
    private sealed class TsvLine
    {
        public TsvLine(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public List<string> Words { get; } = [];
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        public void Add(string word, int left, int top, int right, int bottom)
        {
            Words.Add(word);
            Left = Math.Min(Left, left);
            Top = Math.Min(Top, top);
            Right = Math.Max(Right, right);
            Bottom = Math.Max(Bottom, bottom);
        }
    }

    internal static List<OcrTextAssembler.Line>? ParseTsv(IReadOnlyList<string> rows)
    {
        // The header row must begin with "level" and a tab. Anything else is treated as unreadable
        // rather than guessed at.
        if (rows.Count == 0 || !rows[0].StartsWith("level\t", StringComparison.Ordinal))
            return null;

        double pageWidth = 0, pageHeight = 0;
        // Word rows are grouped by their page/block/paragraph/line
        // identifiers, in the order each line first appears.
        var words = new Dictionary<(int Page, int Block, int Par, int Line), TsvLine>();
        var order = new List<(int Page, int Block, int Par, int Line)>();
        for (int i = 1; i < rows.Count; i++)
        {
            // Blank rows, such as one left by a trailing newline, are skipped instead of failing
            // the column-count check.
            if (rows[i].Length is 0) continue;
            string[] cols = rows[i].Split('\t');
            // A single short row discards every word box in the file. The caller then falls back
            // to the plain-text reading, so no partial layout is ever assembled.
            if (cols.Length < 11) return null;
            // The first ten columns are level, page, block, paragraph, line, word, left, top,
            // width and height. The confidence column after them is never parsed, and the text
            // sits at index 11.
            int[] n = new int[10];
            for (int j = 0; j < n.Length; j++)
            {
                if (!int.TryParse(cols[j], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out n[j]))
                    return null;
            }
            int level = n[0];
            int left = n[6], top = n[7], width = n[8], height = n[9];
            // The level-1 page row gives the page size that every line box is scaled against.
            // Without it the guard after the loop rejects the whole file.
            if (level == 1) { pageWidth = width; pageHeight = height; continue; }
            // A word row with no text carries no signal.
            string word = cols.Length > 11 ? cols[11] : "";
            // Only level-5 word rows carrying non-blank text are gathered. Block, paragraph and
            // line rows only supply the grouping keys that word rows repeat.
            if (level != 5 || string.IsNullOrWhiteSpace(word)) continue;
            // The key leaves out the word number, so every word of one line shares a single entry.
            var key = (n[1], n[2], n[3], n[4]);
            if (!words.TryGetValue(key, out var tl))
            {
                // The line starts at its first word's bounds, and Add then folds in that same
                // word, which leaves the bounds unchanged. For example, words at left 10 width 40
                // and left 60 width 30 give a line from 10 to 90.
                tl = new TsvLine(left, top, left + width, top + height);
                words[key] = tl;
                order.Add(key);
            }
            tl.Add(word, left, top, left + width, top + height);
        }
        // With no positive page size the boxes could not be scaled, so null sends the caller to
        // the plain-text fallback.
        if (pageWidth <= 0 || pageHeight <= 0) return null;

        return order
            .Select(key => words[key])
            .Select(line => new OcrTextAssembler.Line(
                string.Join(' ', line.Words),
                OcrTextAssembler.Box.FromPixels(line.Left, line.Top,
                    line.Right, line.Bottom, pageWidth, pageHeight)))
            .ToList();
    }

    /// <summary>
    /// The empty list is passed as the assembler's second argument, and every run uses the same
    /// shared options.
    /// </summary>
    internal static OcrTextAssembler.Result Assemble(
        IReadOnlyList<OcrTextAssembler.Line> lines)
        => OcrTextAssembler.Assemble(lines, [], AssemblerOptions);

    /// <summary>
    /// Does tesseract's stderr indicate the OCR language data isn't
    /// installed? Leptonica / tesseract phrase this a few ways; we
    /// match the common ones. False positives just degrade the
    /// "couldn't extract" message, which is harmless.
    /// </summary>
    private static bool LooksLikeMissingLanguage(string stderr)
    {
        if (string.IsNullOrEmpty(stderr)) return false;
        // Lowercasing once lets every marker below match regardless of the case the engine used.
        string s = stderr.ToLowerInvariant();
        return s.Contains("traineddata")
            || s.Contains("failed loading language")
            || s.Contains("could not load any languages")
            || s.Contains("couldn't load any languages")
            || s.Contains("tessdata_prefix");
    }

    /// <summary>
    /// Puts recognized text on the system clipboard. Failures are only
    /// logged; the copy is best-effort.
    /// </summary>
    public static Task CopyTextToClipboard(string text)
    {
        // GDK clipboard calls are made on the UI thread, so the copy is dispatched there even when
        // recognition ran in the background.
        return UiDispatcher.InvokeAsync(() =>
        {
            try
            {
                // With no default display, for example when running headless, the copy is skipped
                // with a warning.
                Gdk.Clipboard? clipboard = Gdk.Display.GetDefault()?.GetClipboard();
                if (clipboard is null)
                {
                    Log.Warn("No default display for clipboard copy.");
                    return;
                }
                clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                Log.Warn("Text clipboard copy failed: " + ex.Message);
            }
        });
    }

    private static bool OnPath(string tool)
    {
        try
        {
            ProcessStartInfo psi = new("which", tool)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using Process? p = Process.Start(psi);
            if (p is null) return false;
            p.WaitForExit(2000);
            // An exit code of 0 from "which" means the tool was found on PATH.
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
