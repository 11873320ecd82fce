/*
 * Splits the text into lines on '\n', dropping a trailing '\r', and passes every line to a fence
 * tracker first. Lines the tracker does not claim that start with 1–6 '#' plus a space or tab
 * become outline items.
 */
using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// Extracts an ATX-heading outline. Setext headings (underlines) are deliberately not counted.
/// </summary>
public static class MarkdownOutline
{
    /// <summary>
    /// Seven hashes fail because the seventh '#' is not a space or tab. "## Intro " gives level 2
    /// and title "Intro".
    /// </summary>
    private static readonly Regex HeadingRegex = new("^(#{1,6})[ \\t]+(.+)$", RegexOptions.Compiled);

    public static List<OutlineItem> Parse(string text)
    {
        var items = new List<OutlineItem>();
        if (string.IsNullOrEmpty(text))
            return items;

        var fence = new MarkdownFenceTracker();
        int cursor = 0;

        // `<=` lets a text ending in '\n' yield one empty last line; the break below ends the
        // loop.
        while (cursor <= text.Length)
        {
            int nextNewline = text.IndexOf('\n', cursor);
            int lineEnd = nextNewline < 0 ? text.Length : nextNewline;
            string line = text.Substring(cursor, lineEnd - cursor);
            if (line.EndsWith('\r'))
                line = line.Substring(0, line.Length - 1);

            // Consume runs before StartsWith, so the tracker sees every line and its state stays
            // correct.
            if (!fence.Consume(line) && line.StartsWith('#'))
            {
                var m = HeadingRegex.Match(line);
                if (m.Success)
                {
                    // Offset is the character index where the line starts in the original text.
                    items.Add(new OutlineItem
                    {
                        Level = m.Groups[1].Value.Length,
                        Title = m.Groups[2].Value.Trim(),
                        Offset = cursor
                    });
                }
            }

            if (nextNewline < 0)
                break;
            cursor = nextNewline + 1;
        }
        return items;
    }
}
