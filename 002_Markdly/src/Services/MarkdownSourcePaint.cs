using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// Source-pane paint plan — PURE: Markdown text in, <see cref="Span"/>
/// list out. The control applies each span as a foreground colour over the one
/// editable code surface. Spans may overlap (a bold run inside a link) and are
/// painted in list order.
/// </summary>
public static class MarkdownSourcePaint
{
    public enum Kind { Code, Heading, Marker, Link, Image, Quote, ListMarker }

    /// <summary>
    /// Start is inclusive and End exclusive, as Index and Index + Length give them.
    /// </summary>
    public readonly record struct Span(Kind Kind, int Start, int End);

    /// <param name="insideFence">The line opens an unclosed ``` fence from earlier
    /// text — everything in it is code, no other rule applies.</param>
    public static List<Span> Plan(string text, bool insideFence)
    {
        var spans = new List<Span>();
        if (string.IsNullOrEmpty(text))
            return spans;
        // A fenced line becomes one Code span and returns early, so no inline rule can paint over
        // it.
        if (insideFence)
        {
            spans.Add(new Span(Kind.Code, 0, text.Length));
            return spans;
        }
        // Spans are added in painting order, so a later rule's colour wins where spans overlap.
        foreach (Match m in MarkdownSourceTokens.InlineCode.Matches(text))
            spans.Add(new Span(Kind.Code, m.Index, m.Index + m.Length));
        var heading = MarkdownSourceTokens.Heading.Match(text);
        if (heading.Success)
            spans.Add(new Span(Kind.Heading, heading.Index, heading.Index + heading.Length));
        // Only the delimiters are dimmed, not the content: "**ab**" at 0 gives markers [0,2) and
        // [4,6).
        AddMarkers(spans, MarkdownSourceTokens.Bold, text, 2);
        AddMarkers(spans, MarkdownSourceTokens.Italic, text, 1);
        AddMarkers(spans, MarkdownSourceTokens.BoldItalic, text, 3);
        foreach (Match m in MarkdownSourceTokens.Link.Matches(text))
            spans.Add(new Span(Kind.Link, m.Index, m.Index + m.Length));
        foreach (Match m in MarkdownSourceTokens.Image.Matches(text))
            spans.Add(new Span(Kind.Image, m.Index, m.Index + m.Length));
        var quote = MarkdownSourceTokens.Blockquote.Match(text);
        if (quote.Success)
            spans.Add(new Span(Kind.Quote, quote.Index, quote.Index + quote.Length));
        var hr = MarkdownSourceTokens.Hr.Match(text);
        if (hr.Success) // dimmed too: `***` reads as a run of `*`s
            spans.Add(new Span(Kind.Marker, hr.Index, hr.Index + hr.Length));
        var marker = MarkdownSourceTokens.ListMarker.Match(text);
        if (marker.Success)
            spans.Add(new Span(Kind.ListMarker, marker.Index, marker.Index + marker.Length));
        return spans;
    }

    private static void AddMarkers(List<Span> spans, System.Text.RegularExpressions.Regex pattern,
        string text, int marks)
    {
        foreach (Match m in pattern.Matches(text))
        {
            // Too short to hold both delimiters; with 2 marks and length 3 the two spans would
            // overlap.
            if (m.Length < marks * 2)
                continue;
            spans.Add(new Span(Kind.Marker, m.Index, m.Index + marks));
            spans.Add(new Span(Kind.Marker, m.Index + m.Length - marks, m.Index + m.Length));
        }
    }
}
