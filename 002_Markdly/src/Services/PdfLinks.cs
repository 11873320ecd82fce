using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Markdly.Services;

/// <summary>
/// Makes the links of an exported PDF clickable. WebKit's print renderer writes no /Link annotations, so the
/// labels, targets and colors of the document's links are collected by script before export; PdfPig then finds
/// the runs of letters that spell each label in its color, and an incremental update appends a Link annotation
/// per run (a wrapped label gets one per line).
/// </summary>
public static class PdfLinks
{
    /// Collected on the still-loaded document, before WebKit is disposed.
    public const string CollectScript =
        "(function () {\n" +
        "    var out = [];\n" +
        "    var anchors = document.querySelectorAll('a[href]');\n" +
        "    for (var i = 0; i < anchors.length; i++) {\n" +
        "        var a = anchors[i];\n" +
        "        if (a.closest('svg')) { continue; }\n" +
        "        if (a.protocol !== 'http:' && a.protocol !== 'https:' && a.protocol !== 'mailto:') { continue; }\n" +
        "        var text = (a.textContent || '').replace(/\\s+/g, '');\n" +
        "        if (!text) { continue; }\n" +
        "        out.push({ url: a.href, text: text, color: getComputedStyle(a).color });\n" +
        "    }\n" +
        "    return JSON.stringify(out);\n" +
        "})()";

    public sealed record Link(string Url, string Text, string? Color);

    public static IReadOnlyList<Link> Read(string json)
    {
        var links = new List<Link>();
        // Blank script output yields no links rather than a parse error; malformed JSON is
        // likewise swallowed and returns whatever was read before it failed.
        if (string.IsNullOrWhiteSpace(json)) { return links; }
        try
        {
            using var document = JsonDocument.Parse(json);
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var url = element.TryGetProperty("url", out var u) ? u.GetString() : null;
                var text = element.TryGetProperty("text", out var t) ? t.GetString() : null;
                var color = element.TryGetProperty("color", out var c) ? c.GetString() : null;
                // Entries without a target or a label cannot be placed, so they are dropped; a
                // missing color only disables the color check.
                if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(text)) { links.Add(new Link(url, text, color)); }
            }
        }
        catch (JsonException) { }
        return links;
    }

    public sealed record Placed(int Page, double Left, double Bottom, double Right, double Top, string Url);

    /// Adds one Link annotation per run of each label it can find, returning how many were added. Any failure
    /// leaves the file exactly as the engine wrote it.
    public static int Add(string path, IReadOnlyList<Link> links)
    {
        if (links.Count == 0) { return 0; }
        // Eight hex digits of a fresh GUID keep concurrent exports of the same path from sharing a
        // work file.
        var work = path + ".links-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            var bytes = File.ReadAllBytes(path);
            int pages; List<Placed> placed;
            using (var pdf = PdfDocument.Open(bytes))
            {
                pages = pdf.NumberOfPages;
                placed = Place(pdf, links);
            }
            if (placed.Count == 0) { return 0; }
            // The update is built from the same bytes PdfPig read, so offsets and page count agree
            // with what was placed; the file on disk is not read twice.
            var addition = IncrementalUpdate(bytes, pages, placed);
            if (addition == null) { return 0; }
            // CreateNew with a random suffix never overwrites a stray file; the original is
            // replaced only by the final Move, so a failure before it leaves the PDF untouched.
            using (var output = new FileStream(work, FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(bytes);
                output.Write(addition);
                output.Flush(true);
            }
            // The work file holds the old bytes followed by the update, so the move swaps in a
            // complete file in one step.
            File.Move(work, path, true);
            return placed.Count;
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "export", "PdfLinks.Add: links not added; the PDF is as the engine wrote it", error);
            // Cleanup must not throw out of the catch; a leftover work file is preferable to
            // losing the zero result.
            try { if (File.Exists(work)) { File.Delete(work); } } catch { }
            return 0;
        }
    }

    internal static List<Placed> Place(PdfDocument pdf, IReadOnlyList<Link> links)
    {
        // Letters in reading order, carrying the page each belongs to; whitespace removed (the collected labels
        // keep none).
        var letters = new List<(int page, Letter letter)>();
        var text = new System.Text.StringBuilder();
        var owner = new List<int>();
        foreach (var page in pdf.GetPages())
        {
            foreach (var letter in page.Letters)
            {
                // Whitespace letters are skipped because the collected labels have all whitespace
                // removed, so both sides must match without it.
                if (string.IsNullOrWhiteSpace(letter.Value)) { continue; }
                letters.Add((page.Number, letter));
                // FormKC splits ligature glyphs such as a single "fi" letter into several
                // characters; owner maps every resulting character back to the one letter, so one
                // letter may own several positions in joined.
                var value = letter.Value.Normalize(System.Text.NormalizationForm.FormKC);
                for (var i = 0; i < value.Length; i++)
                {
                    if (char.IsWhiteSpace(value[i])) { continue; }
                    text.Append(value[i]);
                    owner.Add(letters.Count - 1);
                }
            }
        }
        var joined = text.ToString();

        var placed = new List<Placed>();
        // Each search starts after the previous match, so two links with the same label land on
        // successive occurrences rather than both on the first.
        var cursor = 0;                             // labels appear in document order
        foreach (var link in links)
        {
            var label = new string(link.Text.Normalize(System.Text.NormalizationForm.FormKC)
                .Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (label.Length == 0) { continue; }
            var color = ParseCssColor(link.Color);

            // The next occurrence whose characters are all in the link's computed color.
            var position = -1;
            for (var search = joined.IndexOf(label, cursor, StringComparison.Ordinal); search >= 0;
                search = joined.IndexOf(label, search + 1, StringComparison.Ordinal))
            {
                // Same-text body words in another color are skipped, so a label that also appears
                // as plain text is matched only where it is drawn as a link.
                if (color != null && !Enumerable.Range(search, label.Length)
                    .All(i => SameColor(letters[owner[i]].letter, color.Value))) { continue; }
                position = search;
                break;
            }
            if (position < 0) { continue; }
            // A label that is never found leaves the cursor where it was, so later labels are
            // still searched from the last match.
            cursor = position + label.Length;

            // One annotation per run of letters on one line of one page.
            foreach (var run in Lines(Enumerable.Range(position, label.Length).Select(i => owner[i]).Distinct()
                .Select(i => letters[i]).ToList()))
            {
                var left = run.Min(l => l.letter.GlyphRectangle.Left);
                var right = run.Max(l => l.letter.GlyphRectangle.Right);
                // Some fonts report a zero point size; the glyph height stands in so the box still
                // has a height.
                var size = run.Max(l => l.letter.PointSize > 0 ? l.letter.PointSize : l.letter.GlyphRectangle.Height);
                var bottom = run.Min(l => l.letter.StartBaseLine.Y);
                // The box reaches at least a quarter of the size below the baseline and eight
                // tenths above it, so thin glyphs still get a clickable height; for 10-point text
                // on baseline 700 that is 697.5 to 708, widened by one point on every side.
                var descent = Math.Min(run.Min(l => l.letter.GlyphRectangle.Bottom), bottom - size * 0.25);
                var ascent = Math.Max(run.Max(l => l.letter.GlyphRectangle.Top), bottom + size * 0.8);
                placed.Add(new Placed(run[0].page, left - 1, descent - 1, right + 1, ascent + 1, link.Url));
            }
        }
        return placed;
    }

    private static IEnumerable<List<(int page, Letter letter)>> Lines(List<(int page, Letter letter)> letters)
    {
        var line = new List<(int page, Letter letter)>();
        foreach (var item in letters)
        {
            if (line.Count > 0)
            {
                var previous = line[^1];
                // A new line starts on a page change or when baselines differ by more than 2
                // points, which keeps slight per-glyph baseline jitter on one line.
                if (previous.page != item.page || Math.Abs(previous.letter.StartBaseLine.Y - item.letter.StartBaseLine.Y) > 2)
                {
                    yield return line;
                    line = new List<(int, Letter)>();
                }
            }
            line.Add(item);
        }
        if (line.Count > 0) { yield return line; }
    }

    private static (double r, double g, double b)? ParseCssColor(string? css)
    {
        if (string.IsNullOrEmpty(css)) { return null; }
        var m = Regex.Match(css, @"rgba?\(\s*([\d.]+)\s*,\s*([\d.]+)\s*,\s*([\d.]+)");
        // CSS channels are 0 to 255 while PdfPig reports 0 to 1, so each is divided by 255; rgb(0,
        // 0, 238) becomes (0, 0, 0.933).
        double Part(int i) => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture) / 255;
        return m.Success ? (Part(1), Part(2), Part(3)) : null;
    }

    private static bool SameColor(Letter letter, (double r, double g, double b) want)
    {
        try
        {
            var (r, g, b) = letter.Color.ToRGBValues();
            // The 0.03 tolerance, about 8 of 255 steps, absorbs rounding between the CSS value and
            // the color the renderer wrote.
            return Math.Abs(r - want.r) < 0.03 && Math.Abs(g - want.g) < 0.03 && Math.Abs(b - want.b) < 0.03;
        }
        catch { return false; }          // no color in this colorspace
    }

    /// The bytes of an incremental update to append to the file: each annotated page is re-stated (its existing
    /// dictionary plus the /Annots array) and a fresh xref section points at it, so nothing already in the file
    /// is rewritten.
    internal static byte[]? IncrementalUpdate(byte[] file, int pageCount, IReadOnlyList<Placed> placed)
    {
        // Latin1 maps every byte to one char, so string indices equal file offsets and the
        // appended text converts back byte for byte.
        var s = System.Text.Encoding.Latin1.GetString(file);     // byte for byte, whatever the text

        // Every object in the file by its latest definition, read through the chain of xref sections.
        var start = s.LastIndexOf("startxref", StringComparison.Ordinal);
        if (start < 0) { return null; }
        var head = Regex.Match(s[(start + 9)..], @"^\s*(\d+)");
        if (!head.Success) { return null; }
        long lastXref = long.Parse(head.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var scan = lastXref;

        var offsets = new Dictionary<int, (long offset, int generation)>();
        string? trailer = null;
        var seen = new HashSet<long>();                          // a loop in the chain must not hang the save
        while (scan >= 0 && seen.Add(scan))
        {
            // Only classic xref tables are read; a cross-reference stream or an offset that does
            // not land on "xref" makes the whole update give up.
            if (scan + 4 > s.Length || string.CompareOrdinal(s, (int)scan, "xref", 0, 4) != 0) { return null; }
            var end = s.IndexOf("trailer", (int)scan, StringComparison.Ordinal);
            if (end < 0) { return null; }
            var lines = s.Substring((int)scan + 4, end - (int)scan - 4).Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            var number = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                var header = Regex.Match(line, @"^(\d+)\s+(\d+)$");
                if (header.Success) { number = int.Parse(header.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); continue; }
                var entry = Regex.Match(line, @"^(\d{10})\s+(\d{5})\s+([nf])$");
                if (!entry.Success) { return null; }
                // Each object's LATEST in-use entry wins, and since the chain is read newest-first the first
                // one met is that.
                if (entry.Groups[3].Value == "n" && !offsets.ContainsKey(number))
                {
                    offsets[number] = (long.Parse(entry.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                        int.Parse(entry.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
                }
                number++;
            }
            var next = s.IndexOf("startxref", end, StringComparison.Ordinal);
            var segment = next > end ? s[end..next] : s[end..];
            // The first trailer met belongs to the newest section, and its /Size, /Root, /Info and
            // /ID are carried into the new trailer.
            trailer ??= segment;
            var prev = Regex.Match(segment, @"/Prev\s+(\d+)");
            scan = prev.Success ? long.Parse(prev.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1;
        }
        if (trailer == null) { return null; }
        if (trailer.Contains("/Encrypt", StringComparison.Ordinal)) { return null; }        // rewriting a locked file is not this update's job
        var sizeMatch = Regex.Match(trailer, @"/Size\s+(\d+)");
        var rootMatch = Regex.Match(trailer, @"/Root\s+(\d+)\s+(\d+)\s+R");
        if (!sizeMatch.Success || !rootMatch.Success) { return null; }
        var infoMatch = Regex.Match(trailer, @"/Info\s+\d+\s+\d+\s+R");
        var idMatch = Regex.Match(trailer, @"/ID\s*\[[^\]]*\]");

        // The page order comes from the page tree the file declares, never from a page's number alone.
        int rootNum = int.Parse(rootMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var rootDict = ObjectBody(rootNum);
        var pagesRef = rootDict == null ? null : Regex.Match(rootDict, @"/Pages\s+(\d+)\s+\d+\s+R");
        if (pagesRef == null || !pagesRef.Success) { return null; }
        var pages = new List<int>();
        Pages(int.Parse(pagesRef.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
        // A page-count mismatch means the tree was read differently from PdfPig, and annotations
        // could land on the wrong page.
        if (pages.Count != pageCount) { return null; }            // one page, one number: anything else is read wrong
        int size = int.Parse(sizeMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        // The new objects and the xref are assembled once; offsets are measured, never guessed.
        var outText = new System.Text.StringBuilder("\n");
        var fragments = new List<(int number, int generation, long offset)>();
        foreach (var page in placed.GroupBy(p => p.Page).OrderBy(g => g.Key))
        {
            if (page.Key < 1 || page.Key > pages.Count) { continue; }
            var original = ObjectBody(pages[page.Key - 1]);
            // Pages that already have /Annots are skipped instead of merged, since the existing
            // array may be an indirect reference.
            if (original == null || original.Contains("/Annots", StringComparison.Ordinal)) { continue; }
            var close = original.LastIndexOf(">>", StringComparison.Ordinal);
            if (!original.StartsWith("<<", StringComparison.Ordinal) || close < 0) { continue; }

            var refs = new List<string>();
            foreach (var link in page)
            {
                // Only printable ASCII is written, so the URI string needs no encoding beyond
                // escaping backslash and parentheses.
                if (link.Url.Any(c => c < '!' || c > '~')) { continue; }           // a URL PDF strings cannot carry
                var number = size++;
                // The offset is taken before the object text is appended, so it points at the
                // object's first byte.
                fragments.Add((number, 0, Offset()));
                outText.Append(number).Append(" 0 obj\n<< /Type /Annot /Subtype /Link /Rect [")
                    .Append(Num(link.Left)).Append(' ').Append(Num(link.Bottom)).Append(' ').Append(Num(link.Right)).Append(' ').Append(Num(link.Top))
                    .Append("] /Border [0 0 0] /F 4 /A << /S /URI /URI (")
                    .Append(link.Url.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)"))
                    .Append(") >> >>\nendobj\n");
                refs.Add(number + " 0 R");
            }
            if (refs.Count == 0) { continue; }
            // A page that is rewritten here is always read through ObjectBody, so it has an entry
            // in offsets; the restated object must keep that generation or readers will not take
            // it as the same object.
            var pageGeneration = offsets[pages[page.Key - 1]].generation;
            fragments.Add((pages[page.Key - 1], pageGeneration, Offset()));
            outText.Append(pages[page.Key - 1]).Append(' ').Append(pageGeneration).Append(" obj\n")
                .Append(original[..close]).Append(" /Annots [").Append(string.Join(' ', refs)).Append("] ")
                .Append(original[close..]).Append("\nendobj\n");
        }
        if (fragments.Count == 0) { return null; }

        long xref = Offset();
        outText.Append("xref\n");
        foreach (var group in fragments.OrderBy(f => f.number))
        {
            // Each object gets its own one-entry subsection, since new annotation numbers and
            // rewritten page numbers need not be contiguous.
            outText.Append(group.number).Append(" 1\n")
                .Append(group.offset.ToString("D10", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                .Append(group.generation.ToString("D5", System.Globalization.CultureInfo.InvariantCulture)).Append(" n \n");
        }
        // size has been raised past every new annotation number, so /Size covers them.
        outText.Append("trailer\n<< /Size ").Append(Math.Max(size,
            int.Parse(sizeMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)))
            .Append(" ").Append(rootMatch.Value);
        if (infoMatch.Success) { outText.Append(' ').Append(infoMatch.Value); }
        if (idMatch.Success) { outText.Append(' ').Append(idMatch.Value); }
        // /Prev links to the previous newest xref, so readers still find every object this update
        // does not restate.
        outText.Append(" /Prev ").Append(lastXref.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(" >>\nstartxref\n").Append(xref.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        return System.Text.Encoding.Latin1.GetBytes(outText.ToString());

        // The body of an object's latest definition, or null when no well-formed definition exists.
        string? ObjectBody(int num)
        {
            if (!offsets.TryGetValue(num, out var at) || at.offset >= s.Length) { return null; }
            var idx = Regex.Match(s[(int)at.offset..Math.Min(s.Length, (int)at.offset + 64)], @"^\s*\d+\s+\d+\s+obj");
            if (!idx.Success) { return null; }
            int body = (int)at.offset + idx.Length;
            var end = s.IndexOf("endobj", body, StringComparison.Ordinal);
            return end < 0 ? null : s[body..end].Trim();
        }

        // Depth-first over /Kids; a /Page the walk cannot reach keeps no number at all.
        void Pages(int num, int depth)
        {
            var body = ObjectBody(num);
            if (body == null) { throw new System.IO.InvalidDataException("missing page tree node"); }
            // Depth over 32 is treated as a malformed or cyclic tree; the exception reaches Add's
            // catch and the file is left as it was.
            if (depth > 32) { throw new System.IO.InvalidDataException("page tree too deep"); }
            var kids = Regex.Match(body, @"/Kids\s*\[([^\]]*)\]");
            if (Regex.IsMatch(body, @"/Type\s*/Pages\b") && kids.Success)
            {
                foreach (Match m in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                {
                    Pages(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), depth + 1);
                }
            }
            else { pages.Add(num); }
        }

        // The file offset at which the next appended byte will land.
        long Offset() => (long)file.Length + System.Text.Encoding.Latin1.GetByteCount(outText.ToString());
    }

    /// <summary>
    /// Two decimals keep the rectangle compact; coordinates need no finer precision for a click
    /// target.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
