using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;

namespace Markdly.Services;

/// GFM block handling for the Markdig pipeline: pipe tables and footnotes.
public static class MarkdownGfm
{
    /// <summary>
    /// Anchored at line start with at most three spaces of indent; matches ATX headings, quotes,
    /// fences, math blocks, HTML, footnote definitions, bullet items, ordered items starting at 1
    /// and thematic breaks.
    /// </summary>
    private static readonly Regex OtherBlock = new(
        @"^ {0,3}(#{1,6}([ \t]|$)|>|`{3,}|~{3,}|\$\$|<[A-Za-z/!?]|\[\^[^\]\s]+\]:|([-*+])[ \t]+\S|1[.)][ \t]+\S|((\*[ \t]*){3,}|(-[ \t]*){3,}|(_[ \t]*){3,})$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DelimiterCell = new(
        "^:?-+:?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static MarkdownPipelineBuilder UseGfmBlocks(this MarkdownPipelineBuilder builder)
    {
        // Replace the pipe table extension with ours.
        builder.Extensions.RemoveAll(e => e is PipeTableExtension);
        builder.Extensions.AddIfNotAlready<GfmTableExtension>();
        return builder;
    }

    /// True when <paramref name="line"/> starts another block
    /// (blank lines and indented code blocks are handled by the caller).
    public static bool StartsOtherBlock(string line) =>
        OtherBlock.IsMatch(line.TrimEnd('\r', '\n'));

    /// Split a table row into trimmed cells: `|` separates cells unless
    /// backslash escaped. Only the outer pipes are removed.
    public static List<string> SplitRow(string line)
    {
        List<string> cells = [];
        string row = line.Trim();
        var current = new StringBuilder();
        bool endsWithPipe = false;
        // A leading pipe is skipped so no empty first cell appears; "| a | b |" gives ["a", "b"].
        for (int i = row.StartsWith('|') ? 1 : 0; i < row.Length; i++)
        {
            char c = row[i];
            // Reset on every character, so it stays true only when the pipe is the last character
            // of the row.
            endsWithPipe = false;
            // The backslash and the escaped character stay in the cell together, so an escaped
            // pipe never splits it and UnescapePipes can drop the backslash later.
            if (c == '\\' && i + 1 < row.Length)
            {
                current.Append(c).Append(row[i + 1]);
                i++;
            }
            else if (c == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
                endsWithPipe = true;
            }
            else
            {
                current.Append(c);
            }
        }

        // A trailing pipe adds no empty last cell, but a row with no pipes still yields one cell.
        if (!endsWithPipe)
        {
            cells.Add(current.ToString().Trim());
        }

        return cells;
    }

    /// The alignment per cell when <paramref name="line"/> is a valid delimiter
    /// row, else null. Each cell must be dashes with optional colons.
    public static List<TableColumnAlign?>? DelimiterRow(string line)
    {
        // Cheap rejection before splitting: a delimiter row needs at least a pipe or a dash.
        if (!line.Contains('|') && !line.Contains('-'))
        {
            return null;
        }

        List<string> cells = SplitRow(line);
        if (cells.Count == 0)
        {
            return null;
        }

        var aligns = new List<TableColumnAlign?>(cells.Count);
        foreach (string cell in cells)
        {
            if (!DelimiterCell.IsMatch(cell))
            {
                return null;
            }

            // ":-:" is centre, "-:" right, ":-" left and "-" leaves the alignment null.
            bool left = cell.StartsWith(':');
            bool right = cell.EndsWith(':');
            aligns.Add(left && right ? TableColumnAlign.Center
                : right ? TableColumnAlign.Right
                : left ? TableColumnAlign.Left
                : null);
        }

        return aligns;
    }

    /// Cell text from source: drop the escaping backslash before a pipe.
    public static string UnescapePipes(string cell) => cell.Replace(@"\|", "|", StringComparison.Ordinal);

    private static readonly MarkdownPipeline TablePipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

    /// Splits a GFM table out of a closed paragraph (text directly above a table is one paragraph
    /// to the block parser): the paragraph keeps the lines above the header row, and the table
    /// lines, parsed as a table, follow it in its parent. A paragraph that is all table is replaced.
    public static void SplitTableOut(BlockProcessor processor, Block block)
    {
        if (block is not ParagraphBlock paragraph || paragraph.Parent is not { } parent) return;
        var lines = new List<string>(paragraph.Lines.Count);
        for (int i = 0; i < paragraph.Lines.Count; i++) lines.Add(paragraph.Lines.Lines[i].Slice.ToString());
        if (FindTable(lines) is not { } found) return;

        var parsed = Markdown.Parse(string.Join("\n", lines.Skip(found.Header)), TablePipeline);
        if (!parsed.OfType<Table>().Any()) return;
        var at = parent.IndexOf(paragraph) + 1;
        if (found.Header == 0)
        {
            parent.Remove(paragraph);
            at--;
        }
        else
        {
            // The paragraph keeps only its lines above the table.
            while (paragraph.Lines.Count > found.Header) paragraph.Lines.RemoveAt(paragraph.Lines.Count - 1);
        }
        foreach (var moved in parsed.ToList())
        {
            parsed.Remove(moved);
            // Their inlines are parsed already; the document's own inline pass leaves them alone.
            foreach (var leaf in moved.Descendants<LeafBlock>()) leaf.ProcessInlines = false;
            if (moved is LeafBlock movedLeaf) movedLeaf.ProcessInlines = false;
            parent.Insert(at++, moved);
        }
    }

    /// (0-based index of the header row, its column aligns) for the first
    /// table in <paramref name="lines"/>, or null if there is none.
    internal static (int Header, List<TableColumnAlign?> Aligns)? FindTable(IReadOnlyList<string> lines)
    {
        for (int i = 0; i + 1 < lines.Count; i++)
        {
            List<TableColumnAlign?>? aligns = DelimiterRow(lines[i + 1]);
            // The header must have as many cells as the delimiter row, and at least one of the two
            // lines must contain a pipe, so a lone dash line under text does not count.
            if (aligns is not null
                && (lines[i].Contains('|') || lines[i + 1].Contains('|'))
                && SplitRow(lines[i]).Count == aligns.Count)
            {
                return (i, aligns);
            }
        }

        return null;
    }
}

/// Pipe table extension that splits tables out of closed paragraphs and
/// swaps in the GFM footnote parser.
public sealed class GfmTableExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        if (!pipeline.BlockParsers.Contains<PipeTableBlockParser>())
        {
            // Inserted at the front so it is tried before the other block parsers.
            pipeline.BlockParsers.Insert(0, new PipeTableBlockParser());
        }

        ParagraphBlockParser? paragraphs = pipeline.BlockParsers.FindExact<ParagraphBlockParser>();
        if (paragraphs is not null)
        {
            // Unsubscribing first keeps the handler attached only once when Setup runs again.
            paragraphs.Closed -= MarkdownGfm.SplitTableOut;
            paragraphs.Closed += MarkdownGfm.SplitTableOut;
        }

        if (pipeline.BlockParsers.FindExact<FootnoteParser>() is not null)
        {
            pipeline.BlockParsers.Replace<FootnoteParser>(new GfmFootnoteParser());
        }
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        if (renderer is HtmlRenderer html && !html.ObjectRenderers.Contains<HtmlTableRenderer>())
        {
            html.ObjectRenderers.Add(new HtmlTableRenderer());
        }
    }
}

/// Footnote parser that breaks a footnote on any other block, so a
/// continuation line can't swallow the heading or table that follows it.
public sealed class GfmFootnoteParser : FootnoteParser
{
    private static readonly Regex FootnoteDefinition = new(
        @"^ {0,3}\[\^[^\]\s]+\]:",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public override BlockState TryContinue(BlockProcessor processor, Block block)
    {
        // Blank and code-indented lines are left to the base parser.
        if (!processor.IsBlankLine && !processor.IsCodeIndent)
        {
            string line = processor.Line.ToString();
            // A new footnote definition is excluded here, though StartsOtherBlock also matches it,
            // so the base parser handles it.
            if (!FootnoteDefinition.IsMatch(line) && MarkdownGfm.StartsOtherBlock(line))
            {
                return BlockState.None;
            }
        }

        return base.TryContinue(processor, block);
    }
}
