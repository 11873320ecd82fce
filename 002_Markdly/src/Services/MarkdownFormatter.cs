/*
 * Turns a text and its selection into a new text and selection for each Markdown formatting
 * command, without keeping any state. Apply clamps the selection and picks a path: inline
 * delimiter pairs that toggle on and off, heading and blockquote prefixes on the caret's line,
 * list conversion over whole lines, blank-line-padded templates, or a backtick fence around
 * selected lines. Shared helpers find line bounds, split lines while keeping their endings, and
 * count neighbouring line breaks. Each path returns the entire rewritten text, never a diff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// The whole new text plus the selection to apply to it. A length of zero means a bare caret.
/// </summary>
public readonly record struct FormatResult(string NewText, int NewSelectionStart, int NewSelectionLength);

public static class MarkdownFormatter
{
    /// <summary>
    /// Matches one to six '#' and any whitespace after them, so an existing heading level of any
    /// depth can be stripped.
    /// </summary>
    private static readonly Regex HeadingPrefixRegex = new(@"^#{1,6}\s*", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 keeps leading '&gt;' quote markers and indentation, so they survive when markers
    /// change. A marker must be followed by spaces or tabs, or by the end of the line.
    /// </summary>
    private static readonly Regex TaskMarkerRegex = new(@"^((?:[ \t]*>)*[ \t]*)[-*+][ \t]+\[[ xX]\](?:[ \t]+|$)", RegexOptions.Compiled);
    private static readonly Regex BulletMarkerRegex = new(@"^((?:[ \t]*>)*[ \t]*)[-*+](?:[ \t]+|$)", RegexOptions.Compiled);
    /// <summary>
    /// Matches up to nine digits followed by '.' or ')'.
    /// </summary>
    private static readonly Regex NumberMarkerRegex = new(@"^((?:[ \t]*>)*[ \t]*)\d{1,9}[.)](?:[ \t]+|$)", RegexOptions.Compiled);
    private static readonly Regex PlainIndentRegex = new(@"^((?:[ \t]*>)*[ \t]*)", RegexOptions.Compiled);
    private const string TableTemplate = "| Column 1 | Column 2 | Column 3 |\n|----------|----------|----------|\n| Cell     | Cell     | Cell     |\n| Cell     | Cell     | Cell     |";
    private const string CodeBlockTemplate = "```language\ncode\n```";
    private const string HorizontalRuleTemplate = "---";
    public const string PageBreakTemplate = "<div style=\"page-break-after: always\"></div>";
    private const string ListIndent = @"^((?:[ \t]*>)*[ \t]*)";

    /// <summary>
    /// Null text is treated as empty. The selection is clamped into the text: with a length of 5,
    /// start 9 and length 3 become 5 and 0. Any other action goes to the inline path, where an
    /// unknown action returns the input unchanged.
    /// </summary>
    public static FormatResult Apply(string text, int selStart, int selLen, MarkdownFormatAction action)
    {
        text ??= "";
        selStart = Math.Clamp(selStart, 0, text.Length);
        selLen = Math.Clamp(selLen, 0, text.Length - selStart);

        return action switch
        {
            MarkdownFormatAction.Heading1 or MarkdownFormatAction.Heading2 or MarkdownFormatAction.Heading3
                => ApplyHeadingFormat(text, selStart, selLen, action),
            MarkdownFormatAction.Table => InsertBlockTemplate(text, selStart, TableTemplate),
            MarkdownFormatAction.CodeBlock => selLen > 0
                ? WrapLinesInCodeFence(text, selStart, selLen)
                : InsertBlockTemplate(text, selStart, CodeBlockTemplate),
            MarkdownFormatAction.HorizontalRule => InsertBlockTemplate(text, selStart, HorizontalRuleTemplate),
            MarkdownFormatAction.PageBreak => InsertPageBreak(text, selStart),
            MarkdownFormatAction.Blockquote => ApplyLinePrefixToggle(text, selStart, "> "),
            MarkdownFormatAction.BulletList => ApplyListFormat(text, selStart, selLen, ListKind.Bullet),
            MarkdownFormatAction.NumberedList => ApplyListFormat(text, selStart, selLen, ListKind.Numbered),
            MarkdownFormatAction.TaskList => ApplyListFormat(text, selStart, selLen, ListKind.Task),
            _ => ApplyInlineFormat(text, selStart, selLen, action)
        };
    }

    private static FormatResult ApplyInlineFormat(string text, int selStart, int selLen, MarkdownFormatAction action)
    {
        var (before, after, placeholder) = FormatPair(action);
        if (before.Length == 0 && after.Length == 0)
            return new FormatResult(text, selStart, selLen);

        // If the delimiters already sit just outside the selection, they are removed. For "a **b**
        // c" with "b" selected (start 4, length 1), five characters are removed from index 2 and
        // "b" is put back, giving "a b c" with selection (2,1).
        if (selLen > 0)
        {
            var selected = text.Substring(selStart, selLen);
            var beforeLength = before.Length;
            var afterLength = after.Length;
            var contextStart = Math.Max(0, selStart - beforeLength);
            var contextEnd = Math.Min(text.Length, selStart + selLen + afterLength);
            var immediateBefore = text.Substring(contextStart, selStart - contextStart);
            var immediateAfter = text.Substring(selStart + selLen, contextEnd - (selStart + selLen));

            if (immediateBefore.EndsWith(before, StringComparison.Ordinal) && immediateAfter.StartsWith(after, StringComparison.Ordinal))
            {
                var removeStart = selStart - beforeLength;
                var removeLength = beforeLength + selLen + afterLength;
                var newText = text.Remove(removeStart, removeLength).Insert(removeStart, selected);
                return new FormatResult(newText, removeStart, selected.Length);
            }

            // Otherwise the selection is wrapped, and the new selection still covers the original
            // text, shifted right by the opening delimiter.
            var replacement = before + selected + after;
            var newText2 = text.Remove(selStart, selLen).Insert(selStart, replacement);
            return new FormatResult(newText2, selStart + beforeLength, selected.Length);
        }

        // With no selection, a placeholder is inserted and selected so typing replaces it. A link
        // at 0 gives "[link text](url)" with selection (1,9).
        var insertText = before + placeholder + after;
        var insertedText = text.Insert(selStart, insertText);
        var placeholderStart = selStart + before.Length;
        return new FormatResult(insertedText, placeholderStart, placeholder.Length);
    }

    private static (string before, string after, string placeholder) FormatPair(MarkdownFormatAction action) => action switch
    {
        MarkdownFormatAction.Bold => ("**", "**", "bold text"),
        MarkdownFormatAction.Italic => ("*", "*", "italic text"),
        MarkdownFormatAction.Code => ("`", "`", "code"),
        MarkdownFormatAction.Link => ("[", "](url)", "link text"),
        _ => ("", "", "")
    };

    private static FormatResult ApplyHeadingFormat(string text, int selStart, int selLen, MarkdownFormatAction action)
    {
        var prefix = action switch
        {
            MarkdownFormatAction.Heading1 => "# ",
            MarkdownFormatAction.Heading2 => "## ",
            MarkdownFormatAction.Heading3 => "### ",
            _ => null
        };
        if (prefix is null) return new FormatResult(text, selStart, selLen);

        // Only the caret's line changes. Its line ending is split off and reattached unchanged.
        var (lineStart, lineEnd) = LineRange(text, selStart);
        var lineText = text.Substring(lineStart, lineEnd - lineStart);
        var lineEnding = "";
        var bodyText = lineText;
        if (bodyText.EndsWith("\r\n", StringComparison.Ordinal))
        {
            lineEnding = "\r\n";
            bodyText = bodyText[..^2];
        }
        else if (bodyText.EndsWith("\n", StringComparison.Ordinal))
        {
            lineEnding = "\n";
            bodyText = bodyText[..^1];
        }
        else if (bodyText.EndsWith("\r", StringComparison.Ordinal))
        {
            lineEnding = "\r";
            bodyText = bodyText[..^1];
        }

        var cleaned = HeadingPrefixRegex.Replace(bodyText, "");
        // The exact same prefix toggles the heading off; any other level is replaced. "# Title"
        // with Heading1 becomes "Title". "## Title" with Heading1 does not start with "# ", so it
        // becomes "# Title".
        var newLineContent = bodyText.StartsWith(prefix, StringComparison.Ordinal) ? cleaned : prefix + cleaned;
        var newLine = newLineContent + lineEnding;
        var newText = text.Remove(lineStart, lineText.Length).Insert(lineStart, newLine);
        // The caret lands at the end of the line's content, before its ending.
        var newSelStart = lineStart + newLineContent.Length;
        return new FormatResult(newText, newSelStart, 0);
    }

    private static FormatResult ApplyLinePrefixToggle(string text, int selStart, string prefix)
    {
        var (lineStart, lineEnd) = LineRange(text, selStart);
        var lineText = text.Substring(lineStart, lineEnd - lineStart);
        var lineEnding = "";
        var bodyText = lineText;
        if (bodyText.EndsWith("\r\n", StringComparison.Ordinal))
        {
            lineEnding = "\r\n";
            bodyText = bodyText[..^2];
        }
        else if (bodyText.EndsWith("\n", StringComparison.Ordinal))
        {
            lineEnding = "\n";
            bodyText = bodyText[..^1];
        }
        else if (bodyText.EndsWith("\r", StringComparison.Ordinal))
        {
            lineEnding = "\r";
            bodyText = bodyText[..^1];
        }

        // Removes one exact "> " if present, otherwise prepends it. Nested quotes therefore lose
        // one level per toggle.
        var newLineContent = bodyText.StartsWith(prefix, StringComparison.Ordinal)
            ? bodyText[prefix.Length..]
            : prefix + bodyText;
        var newLine = newLineContent + lineEnding;
        var newText = text.Remove(lineStart, lineText.Length).Insert(lineStart, newLine);
        var newSelStart = lineStart + newLineContent.Length;
        return new FormatResult(newText, newSelStart, 0);
    }

    private enum LineListKind { Blank, Plain, Bullet, Numbered, Task }

    private enum ListKind { Bullet, Numbered, Task }

    private static FormatResult ApplyListFormat(string text, int selStart, int selLen, ListKind kind)
    {
        var selEnd = selStart + selLen;
        // A selection ending right after a '\n' does not pull in the following line. The block
        // then grows to cover whole lines.
        var effectiveEnd = selLen > 0 && text[selEnd - 1] == '\n' ? selEnd - 1 : selEnd;
        var blockStart = LineRange(text, selStart).lineStart;
        var blockEnd = LineRange(text, effectiveEnd).lineEnd;
        var lines = SplitLines(text.Substring(blockStart, blockEnd - blockStart));

        var kinds = new LineListKind[lines.Count];
        for (var i = 0; i < lines.Count; i++)
            kinds[i] = ClassifyListLine(lines[i].body);

        var targetKind = kind switch
        {
            ListKind.Bullet => LineListKind.Bullet,
            ListKind.Numbered => LineListKind.Numbered,
            _ => LineListKind.Task
        };
        var listLineCount = kinds.Count(k => k != LineListKind.Blank);
        // With no non-blank lines, a selection is left alone. A bare caret instead gets the
        // starter marker appended to its line, after any whitespace already there, and the caret
        // goes after the marker.
        if (listLineCount == 0)
        {
            if (selLen > 0)
                return new FormatResult(text, selStart, selLen);
            var (lineBody, lineEnding) = lines[0];
            var marker = StarterMarker(kind);
            var newLine = lineBody + marker;
            return new FormatResult(text.Remove(blockStart, blockEnd - blockStart).Insert(blockStart, newLine + lineEnding),
                blockStart + newLine.Length, 0);
        }

        // Removal applies when every non-blank line already has the target kind. For numbered
        // lists, the text is returned unchanged instead.
        var removing = kinds.All(k => k == LineListKind.Blank || k == targetKind);
        if (removing && kind == ListKind.Numbered)
            return new FormatResult(text, selStart, selLen);

        var building = new StringBuilder(blockEnd - blockStart + lines.Count * 4);
        // Numbering starts at 1 in each block and continues across blank lines.
        var itemNumber = 1;
        // Holds the ending of the last line written, so the final caret or selection can stop
        // before that line break.
        var caretLineEndingLength = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var (body, lineEnding) = lines[i];
            if (kinds[i] == LineListKind.Blank)
            {
                building.Append(body).Append(lineEnding);
                caretLineEndingLength = lineEnding.Length;
                continue;
            }

            // Keeps the quote and indent prefix. Plain lines keep their leading whitespace as the
            // indent.
            var (indent, content) = StripListMarker(body, kinds[i]);
            string converted;
            if (removing)
            {
                converted = indent + content;
            }
            else
            {
                converted = kind switch
                {
                    ListKind.Bullet => indent + "- " + content,
                    ListKind.Numbered => indent + itemNumber++ + ". " + content,
                    _ => kinds[i] == LineListKind.Task ? body : indent + "- [ ] " + content
                };
            }
            building.Append(converted).Append(lineEnding);
            caretLineEndingLength = lineEnding.Length;
        }

        var newBlock = building.ToString();
        var newText = text.Remove(blockStart, blockEnd - blockStart).Insert(blockStart, newBlock);
        // A caret goes to the end of the last line's content. A selection covers the whole
        // rewritten block, minus its final line ending.
        if (selLen == 0)
            return new FormatResult(newText, blockStart + newBlock.Length - caretLineEndingLength, 0);
        return new FormatResult(newText, blockStart, newBlock.Length - caretLineEndingLength);
    }

    private static string StarterMarker(ListKind kind) => kind switch
    {
        ListKind.Bullet => "- ",
        ListKind.Numbered => "1. ",
        _ => "- [ ] "
    };

    /// <summary>
    /// Task is tested before bullet because "- [ ] x" also matches the bullet pattern.
    /// </summary>
    private static LineListKind ClassifyListLine(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return LineListKind.Blank;
        if (TaskMarkerRegex.IsMatch(body)) return LineListKind.Task;
        if (NumberMarkerRegex.IsMatch(body)) return LineListKind.Numbered;
        if (BulletMarkerRegex.IsMatch(body)) return LineListKind.Bullet;
        return LineListKind.Plain;
    }

    private static (string indent, string content) StripListMarker(string body, LineListKind kind)
    {
        var pattern = kind switch
        {
            LineListKind.Task => TaskMarkerRegex,
            LineListKind.Numbered => NumberMarkerRegex,
            LineListKind.Bullet => BulletMarkerRegex,
            _ => null
        };
        if (pattern is null)
        {
            var plainIndent = PlainIndentRegex.Match(body).Length;
            return (body[..plainIndent], body[plainIndent..]);
        }
        var match = pattern.Match(body);
        // If the pattern doesn't match, the whole body is returned as content with no indent.
        return match.Success ? (match.Groups[1].Value, body[match.Length..]) : ("", body);
    }

    /// <summary>
    /// Splits only on '\n' and reattaches "\r\n" when a '\r' comes before it. A trailing '\n' adds
    /// no empty line after it. An empty block yields one empty line, so lines[0] always exists.
    /// </summary>
    private static List<(string body, string ending)> SplitLines(string block)
    {
        var lines = new List<(string, string)>();
        var start = 0;
        while (start < block.Length)
        {
            var newline = block.IndexOf('\n', start);
            if (newline < 0)
            {
                lines.Add((block[start..], ""));
                break;
            }
            var body = block[start..newline];
            var ending = "\n";
            if (body.EndsWith('\r'))
            {
                body = body[..^1];
                ending = "\r\n";
            }
            lines.Add((body, ending));
            start = newline + 1;
        }
        if (lines.Count == 0)
            lines.Add(("", ""));
        return lines;
    }

    /// <summary>
    /// Uses CRLF if the text contains any CRLF. The template is padded so a blank line separates it
    /// from its neighbours. For "abc" with the caret at 3, the result is "abc\n\n---\n\n" with the
    /// caret at 10; at position 0 no leading breaks are added.
    /// </summary>
    private static FormatResult InsertBlockTemplate(string text, int caret, string template)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var normalizedText = newline == "\n" ? template : template.Replace("\n", newline, StringComparison.Ordinal);
        var breaksBefore = TrailingLineBreaks(text, caret, 2);
        // When the caret follows only spaces or tabs on its line, that line counts as one break,
        // so one newline is added before the template instead of two.
        if (breaksBefore == 0 && caret > 0 && LastLineIsBlank(text, caret))
            breaksBefore = 1;
        var prefix = caret == 0 ? "" : Repeat(newline, 2 - breaksBefore);
        var (breaksAfter, followingLength) = LeadingLineBreaks(text, caret, 2);
        var suffix = Repeat(newline, 2 - breaksAfter);
        var inserted = prefix + normalizedText + suffix;
        var newText = text.Insert(caret, inserted);
        // The caret skips the inserted text and up to two existing breaks after it, landing where
        // the following content starts.
        var newSelection = caret + inserted.Length + followingLength;
        return new FormatResult(newText, newSelection, 0);
    }

    private static FormatResult WrapLinesInCodeFence(string text, int selStart, int selLen)
    {
        var selectionEnd = selStart + selLen;
        // A trailing line break in the selection is excluded, then the block widens to whole
        // lines.
        if (selectionEnd > selStart && text[selectionEnd - 1] == '\n')
        {
            selectionEnd--;
            if (selectionEnd > selStart && text[selectionEnd - 1] == '\r')
                selectionEnd--;
        }
        var blockStart = LineRange(text, selStart).lineStart;
        var blockEnd = selectionEnd;
        while (blockEnd < text.Length && text[blockEnd] != '\n' && text[blockEnd] != '\r')
            blockEnd++;

        var body = text[blockStart..blockEnd];
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var longestRun = 0;
        string? commonIndent = null;
        // Whitespace-only lines are skipped. Backticks are counted only where they open a line
        // after its indentation.
        foreach (var rawLine in body.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var indent = 0;
            while (indent < line.Length && (line[indent] == '\t' || line[indent] == ' '))
                indent++;
            if (indent == line.Length)
                continue;
            var run = 0;
            while (indent + run < line.Length && line[indent + run] == '`')
                run++;
            longestRun = Math.Max(longestRun, run);
            var lineIndent = line[..indent];
            commonIndent = commonIndent is null ? lineIndent : CommonPrefix(commonIndent, lineIndent);
        }
        commonIndent ??= "";
        // The fence is at least three backticks and longer than any run found, so a line opening
        // with three gets a fence of four. It is indented by the whitespace common to all
        // non-blank lines.
        var fence = commonIndent + new string('`', Math.Max(3, longestRun + 1));
        var opening = fence + newline;
        var wrapped = opening + body + newline + fence;
        // The new selection covers the wrapped body, not the fences.
        return new FormatResult(text[..blockStart] + wrapped + text[blockEnd..],
            blockStart + opening.Length, body.Length);
    }

    private static string CommonPrefix(string a, string b)
    {
        var n = 0;
        while (n < a.Length && n < b.Length && a[n] == b[n])
            n++;
        return a[..n];
    }

    /// <summary>
    /// Pads with blank lines like InsertBlockTemplate, but always with "\n" and without the
    /// whitespace-line check.
    /// </summary>
    private static FormatResult InsertPageBreak(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        var prefix = caret == 0 ? "" : Repeat("\n", 2 - TrailingLineBreaks(text, caret, 2));
        var (breaksAfter, followingLength) = LeadingLineBreaks(text, caret, 2);
        var suffix = Repeat("\n", 2 - breaksAfter);
        var inserted = prefix + PageBreakTemplate + suffix;
        var newSelection = caret + inserted.Length + followingLength;
        return new FormatResult(text.Insert(caret, inserted), newSelection, 0);
    }

    /// <summary>
    /// Counts of zero or less give an empty string.
    /// </summary>
    private static string Repeat(string value, int count) => count switch
    {
        <= 0 => "",
        1 => value,
        _ => string.Concat(Enumerable.Repeat(value, count))
    };

    /// <summary>
    /// Counts line breaks just before index, up to max, with "\r\n" counting as one. "a\r\n\r\n" at
    /// index 5 gives 2.
    /// </summary>
    private static int TrailingLineBreaks(string text, int index, int max)
    {
        var count = 0;
        var cursor = index;
        while (count < max && cursor > 0)
        {
            if (cursor >= 2 && text[cursor - 1] == '\n' && text[cursor - 2] == '\r')
            {
                cursor -= 2;
                count++;
                continue;
            }

            if (text[cursor - 1] is '\n' or '\r')
            {
                cursor--;
                count++;
                continue;
            }

            break;
        }
        return count;
    }

    /// <summary>
    /// Also returns how many characters those breaks span, so the caller can move the caret past
    /// them.
    /// </summary>
    private static (int count, int length) LeadingLineBreaks(string text, int index, int max)
    {
        var count = 0;
        var cursor = index;
        while (count < max && cursor < text.Length)
        {
            if (text[cursor] == '\r' && cursor + 1 < text.Length && text[cursor + 1] == '\n')
            {
                cursor += 2;
                count++;
                continue;
            }

            if (text[cursor] is '\n' or '\r')
            {
                cursor++;
                count++;
                continue;
            }

            break;
        }
        return (count, cursor - index);
    }

    /// <summary>
    /// True when only spaces or tabs lie between index and the previous line break or the start of
    /// the text.
    /// </summary>
    private static bool LastLineIsBlank(string text, int index)
    {
        for (var cursor = index - 1; cursor >= 0; cursor--)
        {
            if (text[cursor] is '\n' or '\r')
                return true;
            if (text[cursor] is not ' ' and not '\t')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only '\n' ends a line, and lineEnd includes it. In "ab\ncd", index 1 or 2 gives (0,3) and
    /// index 3 gives (3,5).
    /// </summary>
    internal static (int lineStart, int lineEnd) LineRange(string text, int index)
    {
        index = Math.Clamp(index, 0, text.Length);
        var lineStart = index;
        while (lineStart > 0 && text[lineStart - 1] != '\n')
            lineStart--;

        var lineEnd = index;
        while (lineEnd < text.Length && text[lineEnd] != '\n')
            lineEnd++;

        if (lineEnd < text.Length && text[lineEnd] == '\n')
            lineEnd++;

        return (lineStart, lineEnd);
    }
}
