using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// List editing decisions read off the buffer, pure over <see cref="IMarkdownLines"/>.
///
/// Enter inside a bulleted, numbered, task or quoted line continues it with the next marker; Enter on
/// an empty item steps out to its parent item or ends the list. Numbered lists can be renumbered from
/// their first item or a given start. Lines inside fenced code or front matter are never edited.
/// </summary>
public static class MarkdownListEditing
{
    // Blockquote markers at the start of a line, each with up to three spaces before it.
    private static readonly Regex QuotePrefix = new(@"^(?:[ ]{0,3}>[ ]?)*", RegexOptions.Compiled);

    /// <summary>
    /// Matches an item line's indent and marker, rather than the whole line. The optional [ ] box
    /// folds in here so its spacing is read with the marker's, space and tab; ContentColumn starts
    /// where the item's text does, past it.
    /// </summary>
    private static readonly Regex ItemMarker = new(@"^(?<indent>[ \t]*)(?:(?<bullet>[-*+])|(?<num>\d{1,9})(?<delim>[.)]))(?<space>[ \t]+)(?<task>\[[ xX]\](?:[ \t]+|$))?", RegexOptions.Compiled);

    /// <summary>
    /// A run of three or more of the same -, * or _ - with any spaces between them - is a thematic
    /// break, not a bullet under CommonMark.
    /// </summary>
    private static readonly Regex ThematicBreak = new(@"^[ ]{0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$", RegexOptions.Compiled);

    internal sealed record ParsedLine(
        string Quote,
        int QuoteLevel,
        string Indent,
        int IndentColumns,
        char Bullet,
        string Number,
        char Delimiter,
        string Spacing,
        bool IsTask,
        string TaskSpacing,
        int MarkerColumn,
        int ContentColumn)
    {
        public bool IsItem => Bullet != '\0' || Number.Length > 0;

        public bool IsNumbered => Number.Length > 0;
    }

    internal sealed record ListSpan(
        int FirstLine,
        int LastLine,
        int QuoteLevel,
        int IndentColumns,
        char Delimiter,
        long StartNumber);

    private enum LineKind
    {
        Item,
        Inside,
        Outside,
    }

    internal static ParsedLine Parse(string line)
    {
        line ??= "";
        var quote = QuotePrefix.Match(line).Value;
        var level = 0;
        foreach (var character in quote)
        {
            if (character == '>')
            {
                level++;
            }
        }

        var rest = line[quote.Length..];
        if (!ThematicBreak.IsMatch(rest))
        {
            var marker = ItemMarker.Match(rest);
            if (marker.Success)
            {
                var indent = marker.Groups["indent"].Value;
                var task = marker.Groups["task"];
                // The task group's first three characters are the box itself, so what follows is
                // the spacing after it, or empty when the box ends the line.
                var taskSpacing = task.Success ? task.Value[3..] : "";
                return new ParsedLine(
                    quote,
                    level,
                    indent,
                    Columns(indent),
                    marker.Groups["bullet"].Success ? marker.Groups["bullet"].Value[0] : '\0',
                    marker.Groups["num"].Success ? marker.Groups["num"].Value : "",
                    marker.Groups["delim"].Success ? marker.Groups["delim"].Value[0] : '\0',
                    marker.Groups["space"].Value,
                    task.Success,
                    taskSpacing,
                    quote.Length + indent.Length,
                    quote.Length + marker.Length);
            }
        }

        // A blockquote line without a marker still comes back, carrying its quote and level.
        return level > 0 ? new(quote, level, "", 0, '\0', "", '\0', "", false, "", quote.Length, quote.Length) : null;
    }

    /// <summary>Expands tabs to the next multiple of 4, so indent comparisons line up.</summary>
    private static int Columns(string whitespace)
    {
        int columns = 0;
        foreach (var character in whitespace)
        {
            // A tab advances to the next tab stop rather than a fixed four: after two spaces a tab
            // lands on column 4, after four spaces on column 8.
            columns = character == '\t' ? columns + 4 - columns % 4 : columns + 1;
        }

        return columns;
    }

    /// <summary>
    /// Enter inside a list item or blockquote line continues it - the next marker is the item's
    /// bullet, or its number plus one in its delimiter - and Enter on an empty one closes it.
    /// Anything else returns null, so Enter goes back to the plain newline behavior. The text at and
    /// after the cursor moves onto the new line, so Enter inside an item splits it instead of
    /// dropping its tail.
    /// </summary>
    public static ListEnterEdit? Enter(IMarkdownLines lines, int line, int column, string eol = "\n")
    {
        if (lines == null || line < 0 || line >= lines.Count)
        {
            return null;
        }

        var text = lines[line];
        // Clamping keeps the slices below in range when the caller passes a column past the line's
        // end or a negative one.
        column = Math.Clamp(column, 0, text.Length);
        // Column 0 is the start of the line, ahead of any marker it carries, so Enter there leaves
        // the item on its own line instead of reading its whole marker as text to move down.
        if (column == 0)
        {
            return null;
        }

        var parsed = Parse(text);
        // A cursor inside the marker itself leaves Enter to its plain behavior.
        if (parsed == null || column < parsed.ContentColumn)
        {
            return null;
        }

        if (IsCodeOrFrontMatter(lines, line))
        {
            return null;
        }

        // Only whitespace after the marker means the item is empty, so Enter closes it instead of
        // continuing it.
        if (text[parsed.ContentColumn..].Trim(' ', '\t').Length == 0)
        {
            return EndEmpty(lines, line, parsed, text);
        }

        // Whitespace at the split point is dropped so the moved text starts right after the new
        // marker instead of after a stray gap.
        var rest = text[column..].TrimStart(' ', '\t');
        var continuation = parsed.Quote + (parsed.IsItem ? parsed.Indent + NextMarker(parsed) : "");
        var inserted = eol + continuation + rest;
        // The edit replaces the line's tail from the cursor; the new caret sits after the newline
        // and the continuation prefix, ahead of the moved text.
        return new ListEnterEdit(column, text.Length - column, inserted, column + eol.Length + continuation.Length);
    }

    private static string NextMarker(ParsedLine p)
    {
        // For a bullet the empty string forces string concatenation, so the char is not added to
        // anything as a number.
        var marker = p.IsNumbered ? NextNumber(p.Number) + p.Delimiter : "" + p.Bullet;
        // A marker with no spacing after it only happens when the regex allowed none, so a single
        // space keeps the continued marker valid.
        var gap = p.Spacing.Length == 0 ? " " : p.Spacing;
        return marker + gap + (p.IsTask ? "[ ]" + (p.TaskSpacing.Length == 0 ? " " : p.TaskSpacing) : "");
    }

    // The decimal count rolls over digit boundaries, and a long cannot overflow at nine digits the way int's does at ten.
    private static string NextNumber(string digits)
    {
        // long.Parse accepts the leading zeros kept in the digits; "9" gives 10 and "099" gives
        // 100 after padding.
        return FormatNumber(long.Parse(digits) + 1, digits);
    }

    /// <summary>
    /// A multi-digit number is zero-padded to the source's width only if the source carried leading
    /// zeros - "2." continues as "3.", while "001." continues as "002.".
    /// </summary>
    private static string FormatNumber(long value, string like)
    {
        var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // "10" stays "11" because it has no leading zero, but "09" pads its successor to "10" at
        // the same width.
        return like.Length > 1 && like[0] == '0' ? text.PadLeft(like.Length, '0') : text;
    }

    /// <summary>
    /// Enter on an item with no text breaks out one level instead of adding another empty item: an
    /// item at the outer indent ends the list, while a deeper one steps out to the parent item's
    /// level and continues the parent's marker. An empty blockquote line drops one quote level.
    /// </summary>
    private static ListEnterEdit EndEmpty(IMarkdownLines lines, int line, ParsedLine p, string text)
    {
        if (!p.IsItem)
        {
            // The marker line of the blockquote itself: drop its one level of quoting.
            var outer = DropLastQuoteLevel(p.Quote);
            // The replacement covers the whole line, so any indent or text after the quote prefix
            // is cleared along with the last level.
            return new ListEnterEdit(0, text.Length, outer, outer.Length);
        }

        if (p.IndentColumns > 0)
        {
            var parent = FindParent(lines, line, p);
            // With no item above at a shallower indent, the item's own marker moves to the outer indent.
            var marker = parent != null ? parent.Indent + NextMarker(parent) : NextMarker(p);
            // Only the part after the quote prefix is replaced, so the quoting stays while the
            // item moves out one level.
            return new ListEnterEdit(p.Quote.Length, text.Length - p.Quote.Length, marker, p.Quote.Length + marker.Length);
        }

        // An unindented empty item is cleared down to its quote prefix, leaving a plain line that
        // ends the list.
        return new ListEnterEdit(p.Quote.Length, text.Length - p.Quote.Length, "", p.Quote.Length);
    }

    private static string DropLastQuoteLevel(string quote)
    {
        var index = quote.LastIndexOf('>');
        // Cutting at the last '>' also drops any space that followed it.
        return index < 0 ? "" : quote[..index];
    }

    /// <summary>
    /// The item above at a shallower indent, searched up to an unindented non-item line and not past
    /// a change of quote level.
    /// </summary>
    private static ParsedLine FindParent(IMarkdownLines lines, int line, ParsedLine p)
    {
        for (var i = line - 1; i >= 0; i--)
        {
            var candidate = lines[i];
            var candidateParsed = Parse(candidate);
            // Past a quote prefix, so a quoted bullet counts as the parent.
            var content = candidateParsed != null ? candidate[candidateParsed.Quote.Length..] : candidate;
            // Blank lines, or blank quoted lines, neither end the search nor count as a parent.
            if (content.Trim(' ', '\t').Length == 0)
            {
                continue;
            }

            // A line with no quote prefix parses to null, so it is not compared here even when the
            // item is quoted.
            if (candidateParsed != null && candidateParsed.QuoteLevel != p.QuoteLevel)
            {
                return null;
            }

            // A shallower item is the parent; one at this indent or deeper is a sibling or its body.
            if (candidateParsed is { IsItem: true } && candidateParsed.IndentColumns < p.IndentColumns)
            {
                return candidateParsed;
            }

            // An unindented line that is not an item ends the list, so there is no parent above it;
            // an indented one is item body and the search goes on.
            if (candidateParsed is not { IsItem: true } && Columns(LeadingWhitespace(content)) == 0)
            {
                return null;
            }
        }

        return null;
    }

    private static string LeadingWhitespace(string s)
    {
        int length = 0;
        while (length < s.Length && (s[length] == '\t' || s[length] == ' '))
        {
            length++;
        }

        return s[..length];
    }

    /// <summary>
    /// The number of the first item of the numbered list at or beside <paramref name="line"/>, or
    /// null when there is no such list.
    /// </summary>
    public static long? ListStartNumber(IMarkdownLines lines, int line)
    {
        return FindList(lines, line)?.StartNumber;
    }

    /// <summary>
    /// Renumbers every item of the numbered list at or beside <paramref name="line"/>: numbers count
    /// from <paramref name="startAt"/> when given, otherwise the list's own first item, each keeping
    /// its zero-padded width when it has one. Only items changed get an edit. Blank lines between
    /// items do not split the list.
    /// </summary>
    public static IReadOnlyList<ListNumberEdit> Renumber(IMarkdownLines lines, int line, long? startAt = null)
    {
        var edits = new List<ListNumberEdit>();
        var list = FindList(lines, line);
        if (list == null)
        {
            return edits;
        }

        // An explicit start overrides the first item's number; every later item counts up by one
        // from it.
        var counter = startAt ?? list.StartNumber;
        for (var i = list.FirstLine; i <= list.LastLine; i++)
        {
            var parsed = Parse(lines[i]);
            // Nested items and body lines belong to other lists and are skipped.
            if (!IsItemOf(parsed, list))
            {
                continue;
            }

            // The existing number's width is the padding template, so "007." renumbered to 12
            // becomes "012.".
            var widened = FormatNumber(counter, parsed.Number);
            if (!string.Equals(widened, parsed.Number, StringComparison.Ordinal))
            {
                // The edit spans only the digits, leaving indent, delimiter and text untouched.
                edits.Add(new ListNumberEdit(i, parsed.MarkerColumn, parsed.Number.Length, widened));
            }

            counter++;
        }

        return edits;
    }

    /// <summary>A numbered item at the list's quote level, indent and delimiter.</summary>
    private static bool IsItemOf(ParsedLine p, ListSpan list)
    {
        return p != null && p.IsNumbered
            && p.QuoteLevel == list.QuoteLevel && p.IndentColumns == list.IndentColumns && p.Delimiter == list.Delimiter;
    }

    /// <summary>
    /// The list the pass renumbers: the span around the first of the cursor's line, the line above
    /// and the line below that is a numbered item outside code and front matter, or null when none is.
    /// The neighbors cover a cursor on a line right next to the item rather than on the marker itself.
    /// </summary>
    private static ListSpan FindList(IMarkdownLines lines, int line)
    {
        if (lines == null || lines.Count == 0)
        {
            return null;
        }

        // The cursor's own line wins over the line above, which wins over the line below.
        foreach (var candidate in new[] { line, line - 1, line + 1 })
        {
            if (candidate < 0 || candidate >= lines.Count)
            {
                continue;
            }

            var parsed = Parse(lines[candidate]);
            if (parsed is { IsNumbered: true } && !IsCodeOrFrontMatter(lines, candidate))
            {
                return Span(lines, candidate, parsed);
            }
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="line"/> sits inside a fenced code block or a leading front-matter block.
    /// Rebuilds the open-fence state by scanning from the top, so it costs a pass over the lines above.
    /// </summary>
    public static bool IsCodeOrFrontMatter(IMarkdownLines lines, int line)
    {
        if (InFrontMatter(lines, line))
        {
            return true;
        }

        var tracker = new MarkdownFenceTracker();
        // The result is the tracker's answer for the last line consumed, which is the requested
        // line itself.
        bool consumed = false;
        // A line past the end stops the scan at the last line, so the result is that of the final
        // line.
        for (int i = 0; i <= line && i < lines.Count; i++)
        {
            consumed = tracker.Consume(lines[i]);
        }

        return consumed;
    }

    /// <summary>
    /// Every line's fence state in one pass, front matter included, so the span walk reads it in O(1)
    /// rather than rescanning for each line.
    /// </summary>
    private static bool[] FencedLines(IMarkdownLines lines)
    {
        var lineFenced = new bool[lines.Count];
        var tracker = new MarkdownFenceTracker();
        var frontMatterEnd = FrontMatterEnd(lines);
        for (var i = 0; i < lines.Count; i++)
        {
            // The closing delimiter itself is still inside.
            lineFenced[i] = tracker.Consume(lines[i]) || i <= frontMatterEnd;
        }

        return lineFenced;
    }

    private static bool InFrontMatter(IMarkdownLines lines, int line) => line <= FrontMatterEnd(lines);

    private static int FrontMatterEnd(IMarkdownLines lines)
    {
        // Front matter opens only with "---" on the very first line.
        if (lines.Count < 2 || lines[0].TrimEnd(' ', '\t') != "---")
        {
            return -1;
        }

        for (var i = 1; i < lines.Count; i++)
        {
            var trimmed = lines[i].TrimEnd(' ', '\t');
            // An opening "---" with no closing line counts as no front matter at all, so the rest
            // of the document stays editable.
            if (trimmed == "---" || trimmed == "...")
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The extent of the list around <paramref name="anchor"/>: walks up and down while lines stay
    /// inside the list, and spans from its first to its last item, starting at the first item's number.
    /// </summary>
    private static ListSpan Span(IMarkdownLines lines, int anchor, ParsedLine p)
    {
        var lineFenced = FencedLines(lines);
        // The start number is set after both walks, once the first item is known.
        var list = new ListSpan(anchor, anchor, p.QuoteLevel, p.IndentColumns, p.Delimiter, 0);
        var first = anchor;
        // The walk passes blank lines and body, so items split by blank lines stay one list.
        for (var i = anchor - 1; i >= 0; i--)
        {
            var kind = Classify(lines[i], list, lineFenced[i]);
            if (kind == LineKind.Outside)
            {
                break;
            }

            // Blank and body lines keep the walk going, but only items move the span's ends.
            if (kind == LineKind.Item)
            {
                first = i;
            }
        }

        var last = anchor;
        for (var i = anchor + 1; i < lines.Count; i++)
        {
            var kind = Classify(lines[i], list, lineFenced[i]);
            if (kind == LineKind.Outside)
            {
                break;
            }

            if (kind == LineKind.Item)
            {
                last = i;
            }
        }

        // long.Parse reads a zero-padded number the same as its unpadded value.
        var startNumber = long.Parse(Parse(lines[first]).Number);
        return list with { FirstLine = first, LastLine = last, StartNumber = startNumber };
    }

    /// <summary>
    /// A line's role for the span walk above. A line at another quote level is outside; a blank line
    /// or one indented deeper than the list's items is inside; a fenced line at the list's indent or
    /// less is outside; an item at the list's quote level, indent and delimiter is an item, and
    /// anything else ends the span.
    /// </summary>
    private static LineKind Classify(string text, ListSpan list, bool fenced)
    {
        var parsed = Parse(text);
        // A line under a different quote is a different container's.
        var level = parsed?.QuoteLevel ?? 0;
        var content = parsed != null ? text[parsed.Quote.Length..] : text;
        if (level != list.QuoteLevel)
        {
            return LineKind.Outside;
        }
        if (content.Trim(' ', '\t').Length == 0)
        {
            return LineKind.Inside;
        }

        // Content indented past the list's items is item body or a nested list.
        if (Columns(LeadingWhitespace(content)) > list.IndentColumns)
        {
            return LineKind.Inside;
        }

        // Code at the list's indent or less is not part of the list.
        if (fenced)
        {
            return LineKind.Outside;
        }

        // A numbered item with another delimiter, or a bullet at the same indent, ends the span,
        // as CommonMark starts a new list there.
        return IsItemOf(parsed, list) ? LineKind.Item : LineKind.Outside;
    }
}

/// <summary>
/// Tracks CommonMark fenced code blocks line by line.
/// </summary>
public sealed class MarkdownFenceTracker
{
    /// <summary>
    /// The opening fence's character and length decide which later run may close the block.
    /// </summary>
    private char _openChar;
    private int _openLength;

    public bool IsInsideFence => _openLength > 0;

    /// <summary>Returns whether the line is part of a fenced block.</summary>
    public bool Consume(string line)
    {
        var run = FenceRun(line);
        if (!IsInsideFence)
        {
            // A backtick fence's own info string may not contain backticks (CommonMark section 4.5).
            if (run is not { } opening || opening.Ch == '`' && opening.Info.Contains('`'))
            {
                return false;
            }

            _openChar = opening.Ch;
            _openLength = opening.Length;
            return true;
        }

        // A closing run needs the same character, at least the opening length, and nothing but
        // spaces or tabs after it.
        if (run is { } closing && closing.Ch == _openChar && closing.Length >= _openLength
            && closing.Info.Trim(' ', '\t').Length == 0)
        {
            _openChar = '\0';
            _openLength = 0;
        }

        // The closing delimiter itself still counts as inside (CommonMark section 4.5).
        return true;
    }

    /// <summary>The fence run at the start of the line, past its indent up to three spaces, with the run's character, length, and whatever follows it as an info string. Null when the line does not open or close a fence.</summary>
    private static (char Ch, int Length, string Info)? FenceRun(string line)
    {
        var length = line.Length;
        if (length > 0 && line[length - 1] == '\r')
        {
            // Trimming here keeps a trailing carriage return out of the info string, so a closing
            // fence still matches.
            length--; // Tolerates a CRLF line ending.
        }

        var indent = 0;
        while (indent < length && line[indent] == ' ')
        {
            indent++;
        }

        // Four or more spaces of indent make an indented code line, not a fence.
        if (indent > 3 || indent >= length)
        {
            return null;
        }

        var fence = line[indent];
        if (fence != '`' && fence != '~')
        {
            return null;
        }

        var run = indent;
        while (run < length && line[run] == fence)
        {
            run++;
        }

        // Fewer than three fence characters is not a fence, so "``" returns null.
        return run - indent < 3 ? null : (fence, run - indent, line[run..length]);
    }
}
