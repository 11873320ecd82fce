using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// Syntax tokens for the source editor, and which lines sit inside a fenced
/// code block.
/// </summary>
internal static class MarkdownSourceTokens
{
    /// <summary>
    /// Multiline makes ^ and $ match at each line break, which the heading, quote, rule and list
    /// patterns rely on.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.Multiline | RegexOptions.Compiled;

    /// <summary>
    /// Lazy so a match ends at the first closing fence; [\s\S] spans newlines, which '.' would not.
    /// </summary>
    public static readonly Regex CodeBlock = new(@"^```[\s\S]*?```", Opts);
    public static readonly Regex InlineCode = new(@"`[^`\n]+`", Opts);
    public static readonly Regex Heading = new(@"^#{1,6}\s+.+$", Opts);
    public static readonly Regex Bold = new(@"\*\*(?!\s).+?(?<!\s)\*\*", Opts);
    /// <summary>
    /// The lookarounds keep a single '*' from matching inside '**', so bold text is not also read
    /// as italic.
    /// </summary>
    public static readonly Regex Italic = new(@"(?<!\*)\*(?!\*)(?!\s).+?(?<!\s)(?<!\*)\*(?!\*)", Opts);
    public static readonly Regex Link = new(@"\[.+?\]\(.+?\)", Opts);
    public static readonly Regex Image = new(@"!\[.*?\]\(.+?\)", Opts);
    public static readonly Regex Blockquote = new(@"^>\s+.*$", Opts);
    public static readonly Regex Hr = new(@"^(---+|\*\*\*+|___+)$", Opts);
    public static readonly Regex ListMarker = new(@"^(\s*)([-*+]|\d+\.)\s", Opts);

    /// <summary>Length of the markers flanking each side of a
    /// <see cref="BoldItalic"/> match.</summary>
    public const int BoldItalicMarkerLength = 3;

    // Bold and italic combined, in five spellings: `***x***`, `___x___`,
    // `**_x_**`, `__*x*__` and `_**x**_`.
    public static readonly Regex BoldItalic = new(
        @"(?<!\*)\*\*\*(?=[^\s*])(?:.+?)(?<=[^\s*])\*\*\*(?!\*)|(?<![_\w])___(?=[^\s_])(?:.+?)(?<=[^\s_])___(?![_\w])|(?<!\*)\*\*_(?=\S)(?:.+?)(?<=\S)_\*\*(?!\*)|(?<![_\w])__\*(?=\S)(?:.+?)(?<=\S)\*__(?![_\w])|(?<![_\w])_\*\*(?=\S)(?:.+?)(?<=\S)\*\*_(?![_\w])",
        Opts);

    /// <summary>One bold-italic run: its outer bounds and the bounds of the text between its markers.</summary>
    public readonly record struct BoldItalicSpan(int Start, int TextStart, int TextEnd, int End);

    /// <summary>Every <see cref="BoldItalic"/> run in <paramref name="text"/>, markers and text apart.</summary>
    public static IEnumerable<BoldItalicSpan> BoldItalicSpans(string text)
    {
        foreach (Match m in BoldItalic.Matches(text ?? string.Empty))
        {
            if (m.Length < 2 * BoldItalicMarkerLength) continue;
            yield return new BoldItalicSpan(m.Index, m.Index + BoldItalicMarkerLength,
                m.Index + m.Length - BoldItalicMarkerLength, m.Index + m.Length);
        }
    }

    /// <summary>The 1-based line numbers of the text that the fence tracker
    /// reports as inside a fenced code block.</summary>
    public static HashSet<int> ComputeFencedLines(string documentText)
    {
        var result = new HashSet<int>();
        if (string.IsNullOrEmpty(documentText))
        {
            return result;
        }

        var tracker = new MarkdownFenceTracker();
        // Splitting on '\n' alone leaves any '\r' at line ends, so the tracker sees CRLF lines
        // with that trailing character.
        var lines = documentText.Split('\n');
        // Every line passes through the tracker in order, because whether a line is fenced depends
        // on the fences before it.
        for (var i = 0; i < lines.Length; i++)
        {
            if (tracker.Consume(lines[i]))
            {
                // The set is 1-based: the first line is 1, not 0.
                result.Add(i + 1);
            }
        }

        return result;
    }

    /// <summary>ATX heading level of a line (0 = not a heading): a run of one
    /// to six `#` followed by whitespace, matching <see cref="Heading"/>.</summary>
    public static int HeadingLevel(string lineText)
    {
        if (string.IsNullOrEmpty(lineText))
        {
            return 0;
        }
        int i = 0;
        while (i < lineText.Length && i < 6 && lineText[i] == '#') i++;
        if (i < 1 || i > 6) return 0;
        // A bare "##" with nothing after it is not a heading, matching the \s+ the Heading pattern
        // requires.
        if (i >= lineText.Length || !char.IsWhiteSpace(lineText[i])) return 0;
        return i;
    }
}
