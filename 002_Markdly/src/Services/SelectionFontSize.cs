using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Markdly.Models;

namespace Markdly.Services;

/// <summary>
/// Step a selected run's font size up or down a fixed 13-rung ladder
/// through the <c>&lt;span style="font-size:1.15em"&gt;...&lt;/span&gt;</c>
/// vocabulary.
///
/// <para>The selection is trimmed of surrounding whitespace and split into
/// runs of ordinary text and existing whole wrappers. A selection that is
/// exactly one wrapper, or the content of one wrapper, steps that wrapper in
/// place; stepping back to body size drops the markup. A mixed selection
/// steps each wrapper and wraps every plain line in a fresh span, keeping
/// block prefixes (<c>#</c>, <c>-</c>, <c>&gt;</c>, <c>1.</c>), blank lines,
/// fenced code and table rows outside the new markup.</para>
///
/// <para>Any shape the edit doesn't recognise returns the selection
/// untouched rather than a guess.</para>
/// </summary>
public static class SelectionFontSize
{
    /// <summary>
    /// Thirteen rungs, roughly ×1.15 apart: 1 → 1.15 → 1.32 going up, 1 → 0.87 → 0.76 going down.
    /// Stepping is by index, so the sizes themselves can be tuned freely.
    /// </summary>
    private static readonly decimal[] Ladder =
    {
        0.43m, 0.5m, 0.57m, 0.66m, 0.76m, 0.87m, 1m,
        1.15m, 1.32m, 1.52m, 1.75m, 2.01m, 2.31m,
    };

    /// <summary>
    /// Index of 1em, which is body size. Landing on this rung removes the wrapper instead of
    /// writing a 1em span.
    /// </summary>
    private const int NormalIndex = 6;

    private const string CloseTag = "</span>";

    /// <summary>
    /// Group 1 captures the quote and \1 requires the same quote to close it. Group 2 is the bare
    /// em number read by NearestIndex.
    /// </summary>
    private const string OpenTagPattern =
        @"<span\s+style\s*=\s*([""'])\s*font-size\s*:\s*(\d+(?:\.\d+)?)\s*em\s*\1\s*>";

    private static readonly Regex OpenTagRegex = new Regex(
        OpenTagPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A styled span whose OPEN tag ends exactly at the selection start.
    private static readonly Regex OpenTagAtEndRegex = new Regex(
        OpenTagPattern + @"\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Used by EdgeInsideATag: a selection edge that falls inside any tag
    // must no-op rather than split the tag.
    private static readonly Regex AnyTagRegex = new Regex(
        @"</?[a-zA-Z][^<>\n]*>",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches optional indent, any quote markers, then at most one heading, task, bullet or
    /// ordered marker. The marker counts only when followed by blanks or end of line, so "#tag" or
    /// "-5" stay text.
    /// </summary>
    private static readonly Regex BlockPrefixRegex = new Regex(
        @"^[ \t]*(?:>[ \t]*)*(?:(?:#{1,6}|[-*+][ \t]+\[[ xX]\]|[-*+]|\d{1,9}[.)])(?:[ \t]+|$))?",
        RegexOptions.Compiled);

    // How far before the selection start to look for an enclosing open tag.
    private const int OpenTagLookback = 96;

    private readonly record struct Segment(bool IsWrapper, int Rung, string Content, string Raw);

    /// <summary>Steps the selection's font size by <paramref name="delta"/> rungs.</summary>
    public static FormatResult Step(string? text, int selStart, int selLen, int delta)
    {
        text ??= "";
        // Out-of-range caller positions are pulled into the text rather than throwing. The length
        // is clamped after the start so start plus length never passes the end.
        selStart = Math.Clamp(selStart, 0, text.Length);
        selLen = Math.Clamp(selLen, 0, text.Length - selStart);
        var noOp = new FormatResult(text, selStart, selLen);
        if (selLen == 0 || delta == 0)
            return noOp;

        // Trim whitespace overhang at both edges; an all-blank selection no-ops.
        int trimStart = selStart;
        int trimEnd = selStart + selLen;
        while (trimStart < trimEnd && char.IsWhiteSpace(text[trimStart])) trimStart++;
        while (trimEnd > trimStart && char.IsWhiteSpace(text[trimEnd - 1])) trimEnd--;
        if (trimStart == trimEnd)
            return noOp;
        // Runs on the trimmed edges, so whitespace overhang cannot hide an edge that sits inside a
        // tag.
        if (EdgeInsideATag(text, trimStart, trimEnd))
            return noOp;

        string sel = text.Substring(trimStart, trimEnd - trimStart);

        List<Segment>? segments = ParseSegments(sel);
        if (segments is null) return noOp;

        // Whole existing wrapper selected → step in place.
        if (segments.Count == 1 && segments[0].IsWrapper)
        {
            Segment s = segments[0];
            // Clamped at both ends, so a large delta pins to rung 0 or 12. Once pinned, further
            // steps no-op.
            int newRung = Math.Clamp(s.Rung + delta, 0, Ladder.Length - 1);
            if (newRung == s.Rung) return noOp;
            // When back at body size only the content remains, and the returned selection shrinks
            // to it.
            string inner = newRung == NormalIndex ? s.Content : OpenTag(newRung) + s.Content + CloseTag;
            string result = text.Remove(trimStart, trimEnd - trimStart).Insert(trimStart, inner);
            return new FormatResult(result, trimStart, inner.Length);
        }

        // Selection is exactly the content of an enclosing wrapper → retag it.
        int lookbackStart = Math.Max(0, trimStart - OpenTagLookback);
        // The open tag must end exactly at the trimmed start. Only the last 96 characters are
        // searched, so a much longer open tag is not found here.
        Match openAtStart = OpenTagAtEndRegex.Match(text.Substring(lookbackStart, trimStart - lookbackStart));
        if (openAtStart.Success &&
            text.AsSpan(trimEnd).StartsWith(CloseTag, StringComparison.OrdinalIgnoreCase))
        {
            int openPos = trimStart - openAtStart.Length;
            int openRung = NearestIndex(openAtStart.Groups[2].Value);
            int rung = Math.Clamp(openRung + delta, 0, Ladder.Length - 1);
            if (rung == openRung) return noOp;
            // The close tag is removed first because it lies after openPos. Removing it does not
            // shift the open tag's index.
            if (rung == NormalIndex)
                return new FormatResult(text.Remove(trimEnd, CloseTag.Length).Remove(openPos, openAtStart.Length),
                    openPos, trimEnd - trimStart);
            string retagOpen = OpenTag(rung);
            // Only the open tag is swapped. The selection moves by the new tag's length so it
            // stays on the same content.
            return new FormatResult(text.Remove(openPos, openAtStart.Length).Insert(openPos, retagOpen),
                openPos + retagOpen.Length, trimEnd - trimStart);
        }

        HashSet<int> fencedLines = MarkdownSourceTokens.ComputeFencedLines(text);
        // 1-based line number of the trimmed start, used as the key into fencedLines.
        int firstLine = 1 + NewlinesBefore(text, trimStart);
        bool atBlockPrefix = AtBlockPrefixPosition(text, trimStart);
        int plainRung = Math.Clamp(NormalIndex + delta, 0, Ladder.Length - 1);

        // Single-line plain run with no block prefix → wrap it whole.
        if (segments.Count == 1 && !segments[0].IsWrapper && !sel.Contains('\n') && !fencedLines.Contains(firstLine)
            && (!atBlockPrefix || BlockPrefixLength(sel) == 0 && sel[0] != '|'))
        {
            if (plainRung == NormalIndex) return noOp;
            string open = OpenTag(plainRung);
            string wrapped = open + sel + CloseTag;
            // The selection is kept on the original text, now inside the new tags.
            return new FormatResult(text.Remove(trimStart, trimEnd - trimStart).Insert(trimStart, wrapped),
                trimStart + open.Length, trimEnd - trimStart);
        }

        // Mixed selection: step each wrapper, wrap each plain line.
        var sb = new StringBuilder(sel.Length + segments.Count * 40);
        bool changed = false;
        int runStart = trimStart;
        int line = firstLine;
        foreach (Segment segment in segments)
        {
            if (segment.IsWrapper)
            {
                int rung = Math.Clamp(segment.Rung + delta, 0, Ladder.Length - 1);
                if (rung == segment.Rung)
                {
                    sb.Append(segment.Raw);
                }
                else
                {
                    changed = true;
                    if (rung == NormalIndex)
                        sb.Append(segment.Content);
                    else
                        sb.Append(OpenTag(rung)).Append(segment.Content).Append(CloseTag);
                }
            }
            else
            {
                // A plain run's sizes are stepped from body size, so every plain line gets the
                // same new rung.
                changed |= AppendPlainRun(sb, segment.Raw, plainRung, text, runStart, line, fencedLines);
            }
            // Counted over Raw so newlines inside wrappers also advance the line number.
            line += NewlinesBefore(segment.Raw, segment.Raw.Length);
            runStart += segment.Raw.Length;
        }
        // Nothing stepped or wrapped, so the original text and selection come back unchanged.
        if (!changed)
            return noOp;
        string output = sb.ToString();
        return new FormatResult(text.Remove(trimStart, trimEnd - trimStart).Insert(trimStart, output), trimStart, output.Length);
    }

    // Splits the selection into plain runs and whole font-size wrappers;
    // null when a stray span fragment makes the shape unrecognisable.
    private static List<Segment>? ParseSegments(string s)
    {
        var segments = new List<Segment>();
        int pos = 0;
        Match open = OpenTagRegex.Match(s);
        while (open.Success)
        {
            if (open.Index > pos)
            {
                string plain = s.Substring(pos, open.Index - pos);
                // Any span open or close outside a whole wrapper makes the shape ambiguous, so the
                // edit aborts.
                if (ContainsSpanFragment(plain))
                    return null;
                segments.Add(new Segment(false, NormalIndex, "", plain));
            }
            int contentStart = open.Index + open.Length;
            // Nesting is tracked against every "<span", styled or not. For example,
            // "a<span>b</span>c</span>" closes at the second close tag.
            int close = FindWrapperClose(s, contentStart);
            if (close < 0)
                return null;
            segments.Add(new Segment(
                true,
                NearestIndex(open.Groups[2].Value),
                s.Substring(contentStart, close - contentStart),
                s.Substring(open.Index, close + CloseTag.Length - open.Index)));
            pos = close + CloseTag.Length;
            // A selection ending exactly on a wrapper leaves no trailing plain run.
            if (pos >= s.Length)
                break;
            open = OpenTagRegex.Match(s, pos);
        }
        if (pos < s.Length)
        {
            string rest = s.Substring(pos);
            if (ContainsSpanFragment(rest))
                return null;
            segments.Add(new Segment(false, NormalIndex, "", rest));
        }
        return segments;
    }

    // Index of the close tag matching an open tag whose content starts at `from`; -1 if none.
    private static int FindWrapperClose(string s, int from)
    {
        int depth = 1;
        int pos = from;
        while (pos < s.Length)
        {
            int nextClose = s.IndexOf(CloseTag, pos, StringComparison.OrdinalIgnoreCase);
            if (nextClose < 0)
                return -1;
            int nextOpen = s.IndexOf("<span", pos, StringComparison.OrdinalIgnoreCase);
            if (nextOpen >= 0 && nextOpen < nextClose)
            {
                depth++;
                pos = nextOpen + "<span".Length;
            }
            else
            {
                depth--;
                if (depth == 0)
                    return nextClose;
                pos = nextClose + CloseTag.Length;
            }
        }
        return -1;
    }

    private static bool ContainsSpanFragment(string s) =>
        s.Contains("<span", StringComparison.OrdinalIgnoreCase) ||
        s.Contains(CloseTag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the whole document, since a tag can start before the selection. Matches come in order,
    /// so scanning stops at the first tag starting at or after the end. An edge counts only when
    /// strictly inside a tag, not on its boundary.
    /// </summary>
    private static bool EdgeInsideATag(string text, int start, int end)
    {
        foreach (Match tag in AnyTagRegex.Matches(text))
        {
            int tagStart = tag.Index;
            int tagEnd = tag.Index + tag.Length;
            if (tagStart >= end)
                break;
            if (start > tagStart && start < tagEnd || end > tagStart && end < tagEnd)
                return true;
        }
        return false;
    }

    // Wraps each line of a plain run after its block prefix (or leading
    // blanks), leaving fenced lines, table rows and blank lines untouched.
    // Returns whether any wrapper was added.
    private static bool AppendPlainRun(StringBuilder sb, string run, int rung, string text, int runStart,
        int runFirstLine, HashSet<int> fencedLines)
    {
        bool wrapped = false;
        int pos = 0;
        int line = runFirstLine;
        // Uses <= so the empty line after a final newline is still visited. Its empty body is
        // appended unchanged.
        while (pos <= run.Length)
        {
            int newline = run.IndexOf('\n', pos);
            // A trailing \r is kept out of the body so it ends up after the close tag, not inside
            // the span.
            int bodyEnd = newline < 0
                ? run.Length
                : newline > pos && run[newline - 1] == '\r' ? newline - 1 : newline;
            string body = run.Substring(pos, bodyEnd - pos);
            // Checked against the whole text. The first line of a run that starts mid-line
            // therefore keeps its leading characters and is not read as a block prefix.
            bool atPrefix = AtBlockPrefixPosition(text, runStart + pos);
            // Fenced code and table rows are copied as is. Wrapping them would break the fence or
            // the row.
            if (fencedLines.Contains(line) || atPrefix && FirstVisibleIsPipe(body))
            {
                sb.Append(body);
            }
            else
            {
                // At a line start the block prefix stays outside the span. Mid-line, only leading
                // blanks do.
                int lead = atPrefix ? BlockPrefixLength(body) : LeadingBlankLength(body);
                int tail = body.Length;
                while (tail > lead && char.IsWhiteSpace(body[tail - 1]))
                    tail--;
                // A line with nothing but prefix or blanks is left unwrapped, which keeps blank
                // lines and bare markers intact.
                if (tail == lead)
                {
                    sb.Append(body);
                }
                else
                {
                    sb.Append(body, 0, lead)
                        .Append(OpenTag(rung))
                        .Append(body, lead, tail - lead)
                        .Append(CloseTag)
                        .Append(body, tail, body.Length - tail);
                    wrapped = true;
                }
            }
            if (newline < 0)
                break;
            // Re-appends the line ending, either "\n" or "\r\n", exactly as found.
            sb.Append(run, bodyEnd, newline + 1 - bodyEnd);
            pos = newline + 1;
            line++;
        }
        return wrapped;
    }

    private static int BlockPrefixLength(string line) => BlockPrefixRegex.Match(line).Length;

    private static bool AtBlockPrefixPosition(string text, int index)
    {
        int pos = index;
        // The position counts as a line start if only spaces or tabs separate it from the previous
        // newline or the text start.
        while (pos > 0 && text[pos - 1] is ' ' or '\t')
            pos--;
        return pos == 0 || text[pos - 1] == '\n';
    }

    private static bool FirstVisibleIsPipe(string body)
    {
        ReadOnlySpan<char> trimmed = body.AsSpan().TrimStart();
        return trimmed.Length > 0 && trimmed[0] == '|';
    }

    private static int LeadingBlankLength(string body)
    {
        int length = 0;
        while (length < body.Length && body[length] is ' ' or '\t')
            length++;
        return length;
    }

    private static int NewlinesBefore(string s, int end)
    {
        int count = 0;
        for (int i = 0; i < end; i++)
        {
            if (s[i] == '\n')
                count++;
        }
        return count;
    }

    private static string OpenTag(int index) =>
        "<span style=\"font-size:" + Ladder[index].ToString(CultureInfo.InvariantCulture) + "em\">";

    /// <summary>
    /// Snaps any em value to the closest rung, so foreign sizes join the ladder. For example, 1.2
    /// maps to 1.15.
    /// </summary>
    private static int NearestIndex(string emValue)
    {
        // A value that will not parse, such as one too long for decimal, is treated as body size.
        if (!decimal.TryParse(emValue, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value))
            return NormalIndex;
        int best = NormalIndex;
        decimal bestDistance = decimal.MaxValue;
        for (int i = 0; i < Ladder.Length; i++)
        {
            decimal distance = Math.Abs(Ladder[i] - value);
            // Strict < makes a tie go to the smaller rung.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }
}
