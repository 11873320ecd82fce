using System.Text.RegularExpressions;
using Gtk;
using Markdly.Services.Editor;

namespace Markdly.Services;

/// <summary>
/// Themed markdown source coloring for a Gtk.TextBuffer. Owns a set of foreground tags (plus a background
/// for code) in the buffer's tag table and colors the raw document text line by line.
///
/// Coloring is a SOURCE style: raw markdown marks are dimmed and content gets an accent. Every recolor
/// first removes the owned tags across the range, then re-applies them.
///
/// GTK threading: everything here runs on the GTK main thread, so there are no locks.
///
/// The matchers are regex-based and only cover a subset of CommonMark; the coloring is purely cosmetic.
/// </summary>
public sealed class MarkdownColorizer
{
    // Token palette for the dark appearance. Code uses both a violet foreground and a translucent
    // background chip.
    internal const string HeadingHex = "#FF9F0A";
    internal const string DimHex = "#A1A1AA";
    internal const string LinkHex = "#5AC8FA";
    internal const string ListHex = "#40C8E0";
    internal const string ImageHex = "#6FB89A";
    internal const string QuoteHex = "#B4B4BB";
    internal const string CodeFgHex = "#BF5AF2";
    // Translucent white chip behind code spans / fenced blocks.
    private const string CodeBgHex = "rgba(255,255,255,0.10)";

    // Light-appearance palette, the same token families deepened for a light surface.
    internal const string HeadingHexLight = "#B05A00";
    internal const string DimHexLight = "#8E8E93";
    internal const string LinkHexLight = "#0B5CAD";
    internal const string ListHexLight = "#0F7C8C";
    internal const string ImageHexLight = "#2F7D5C";
    internal const string QuoteHexLight = "#6B6B70";
    internal const string CodeFgHexLight = "#8E3BB8";
    private const string CodeBgHexLight = "rgba(0,0,0,0.06)";

    private readonly Func<bool> _enabled;
    private readonly TextBuffer _buffer;
    private readonly TextTag _headingTag, _dimTag, _linkTag, _imageTag, _listTag, _quoteTag, _codeTag;
    private readonly TextTag[] _allTags;

    // Which palette the tags currently wear; ApplyPalette restyles the tags whenever it changes.
    private bool _isLight;

    // 1-based document line numbers that sit inside a fenced code block, per the whole-document pre-pass.
    private HashSet<int> _fencedLines = new();

    /// <param name="buffer">The buffer to color; the owned tags are added to its tag table.</param>
    /// <param name="enabled">Dynamic flag, no colored text at all when off.</param>
    public MarkdownColorizer(TextBuffer buffer, Func<bool> enabled)
    {
        _buffer = buffer;
        _enabled = enabled;

        TextTagTable table = buffer.TagTable;

        // Colors come from ApplyPalette below; the configure lambdas only set up shape.
        _headingTag = AddTag(table, "md-heading", _ => { });
        _dimTag = AddTag(table, "md-dim", _ => { });
        _linkTag = AddTag(table, "md-link", t => { t.Underline = Pango.Underline.Single; });
        _imageTag = AddTag(table, "md-image", _ => { });
        _listTag = AddTag(table, "md-list", _ => { });
        _quoteTag = AddTag(table, "md-quote", _ => { });
        _codeTag = AddTag(table, "md-code", _ => { });

        _allTags = [_headingTag, _dimTag, _linkTag, _imageTag, _listTag, _quoteTag, _codeTag];

        ApplyPalette();
    }

    /// <summary>Switches every owned tag between the dark palette and the light one. Idempotent.</summary>
    public void SetAppearance(bool isLight)
    {
        // The early return keeps a repeated appearance notification from restyling all seven tags,
        // which would make GTK redraw the whole buffer.
        if (_isLight == isLight)
            return;
        _isLight = isLight;
        ApplyPalette();
    }

    private void ApplyPalette()
    {
        _headingTag.Foreground = _isLight ? HeadingHexLight : HeadingHex;
        _dimTag.Foreground = _isLight ? DimHexLight : DimHex;
        _linkTag.Foreground = _isLight ? LinkHexLight : LinkHex;
        _imageTag.Foreground = _isLight ? ImageHexLight : ImageHex;
        _listTag.Foreground = _isLight ? ListHexLight : ListHex;
        _quoteTag.Foreground = _isLight ? QuoteHexLight : QuoteHex;
        _codeTag.Foreground = _isLight ? CodeFgHexLight : CodeFgHex;
        _codeTag.Background = _isLight ? CodeBgHexLight : CodeBgHex;
    }

    /// <summary>Builds one tag, configures it, and registers it with the buffer's tag table.</summary>
    private static TextTag AddTag(TextTagTable table, string name, Action<TextTag> configure)
    {
        TextTag tag = TextTag.New(name);
        configure(tag);
        table.Add(tag);
        return tag;
    }

    /// <summary>
    /// Whole-document pre-pass via <see cref="MarkdownSourceTokens.ComputeFencedLines"/>. Without this the
    /// per-line pass can't know a line is inside a fenced block whose opening fence sits above the range.
    /// </summary>
    public void RebuildFenceState(string documentText) => _fencedLines = MarkdownSourceTokens.ComputeFencedLines(documentText);

    /// <summary>
    /// Retags <paramref name="firstLine"/>..<paramref name="lastLine"/> (clamped). Removes every owned tag across the range FIRST
    /// (even when disabled, so turning coloring off clears an already-colored buffer), then re-applies
    /// per-line if enabled.
    /// </summary>
    public void ColorizeRange(int firstLine, int lastLine)
    {
        // GetLineCount is at least 1 for a GTK buffer, so the guard is only a floor; an empty
        // buffer still yields one empty line 0.
        int lineCount = _buffer.GetLineCount();
        if (lineCount <= 0)
            return;
        // Callers may pass a range wider than the buffer, for example a visible range computed
        // before an edit shrank the document. Both ends are clamped, and a range lying wholly past
        // the end ends up reversed and does nothing.
        firstLine = Math.Max(0, firstLine);
        lastLine = Math.Min(lineCount - 1, lastLine);
        if (lastLine < firstLine)
            return;

        TextIter rangeStart = IterAtLine(firstLine);
        TextIter rangeEnd = IterAtLineEnd(lastLine);
        foreach (TextTag tag in _allTags)
            _buffer.RemoveTag(tag, rangeStart, rangeEnd);

        // Disabled must still have had its range cleared above.
        if (!_enabled())
            return;

        for (int line = firstLine; line <= lastLine; line++)
            ColorizeLine(line);
    }

    private void ColorizeLine(int line)
    {
        TextIter start = IterAtLine(line);
        TextIter end = IterAtLineEnd(line);
        string text = _buffer.GetText(start, end, false) ?? string.Empty;
        // The fenced-line set is keyed by 1-based document line number, `line` is 0-based.
        int documentLine = line + 1;

        // This check runs before the empty-text test so that a blank line inside a fence is still
        // treated as code, though only non-empty text gets the tag.
        if (_fencedLines.Contains(documentLine))
        {
            // No inner formatting rules apply, the whole line is code.
            if (text.Length > 0)
                ApplyTag(_codeTag, line, 0, text.Length);
            return;
        }

        if (text.Length == 0)
            return;

        // Code spans first; the remaining matchers all run over the whole line regardless.
        foreach (Match code in MarkdownSourceTokens.InlineCode.Matches(text))
            ApplyTag(_codeTag, line, code.Index, code.Index + code.Length);

        Match heading = MarkdownSourceTokens.Heading.Match(text);
        if (heading.Success)
            ApplyTag(_headingTag, line, heading.Index, heading.Index + heading.Length);

        foreach (Match bold in MarkdownSourceTokens.Bold.Matches(text))
        {
            // Only the 2-char delimiters on each side are dimmed, the content between them is left alone.
            if (bold.Length >= 4)
            {
                ApplyTag(_dimTag, line, bold.Index, bold.Index + 2);
                ApplyTag(_dimTag, line, bold.Index + bold.Length - 2, bold.Index + bold.Length);
            }
        }

        foreach (Match italic in MarkdownSourceTokens.Italic.Matches(text))
        {
            // For "*a*" at index 0, the single-character delimiters dimmed are 0..1 and 2..3.
            if (italic.Length >= 2)
            {
                ApplyTag(_dimTag, line, italic.Index, italic.Index + 1);
                ApplyTag(_dimTag, line, italic.Index + italic.Length - 1, italic.Index + italic.Length);
            }
        }

        // Bold-italic spans report their own delimiter bounds, so they do not depend on the fixed
        // widths used above. When Start equals TextStart, ApplyTag's empty-range guard skips it.
        foreach (MarkdownSourceTokens.BoldItalicSpan span in MarkdownSourceTokens.BoldItalicSpans(text))
        {
            ApplyTag(_dimTag, line, span.Start, span.TextStart);
            ApplyTag(_dimTag, line, span.TextEnd, span.End);
        }

        foreach (Match link in MarkdownSourceTokens.Link.Matches(text))
            ApplyTag(_linkTag, line, link.Index, link.Index + link.Length);

        foreach (Match image in MarkdownSourceTokens.Image.Matches(text))
            ApplyTag(_imageTag, line, image.Index, image.Index + image.Length);

        Match quote = MarkdownSourceTokens.Blockquote.Match(text);
        if (quote.Success)
            ApplyTag(_quoteTag, line, quote.Index, quote.Index + quote.Length);

        Match hr = MarkdownSourceTokens.Hr.Match(text);
        if (hr.Success)
            ApplyTag(_dimTag, line, hr.Index, hr.Index + hr.Length);

        Match listMarker = MarkdownSourceTokens.ListMarker.Match(text);
        if (listMarker.Success)
            ApplyTag(_listTag, line, listMarker.Index, listMarker.Index + listMarker.Length);
    }

    private void ApplyTag(TextTag tag, int line, int startCol, int endCol)
    {
        // Empty or reversed spans are dropped here, so callers do not need to check zero-length
        // matches.
        if (endCol <= startCol)
            return;
        TextIter start = IterAtLineOffset(line, startCol);
        TextIter end = IterAtLineOffset(line, endCol);
        _buffer.ApplyTag(tag, start, end);
    }

    private TextIter IterAtLine(int line) => GtkTextIterInterop.GetIterAtLine(_buffer, line);

    /// <summary>An iterator at the end of <paramref name="line"/>, before its trailing newline.</summary>
    private TextIter IterAtLineEnd(int line)
    {
        TextIter iter = GtkTextIterInterop.GetIterAtLine(_buffer, line);
        // An empty line already sits at its end. Moving forward from there would jump to the next
        // line's end.
        if (!iter.EndsLine())
            iter.ForwardToLineEnd();
        return iter;
    }

    /// <summary><paramref name="charOffset"/> is a character count (0-based) into the line, clamped to the
    /// line's length.</summary>
    private TextIter IterAtLineOffset(int line, int charOffset)
    {
        // Regex indices come from the line text read with hidden characters excluded, so clamping
        // keeps an offset from running past the line's end, where GTK would complain.
        int maxColumn = LineCharCount(line);
        int clamped = Math.Clamp(charOffset, 0, maxColumn);
        return GtkTextIterInterop.GetIterAtLineOffset(_buffer, line, clamped);
    }

    /// <summary>Character count of a line, excluding its trailing newline.</summary>
    private int LineCharCount(int line)
    {
        TextIter start = GtkTextIterInterop.GetIterAtLine(_buffer, line);
        // A fresh iterator is taken so that start stays at column 0 while end moves.
        TextIter end = GtkTextIterInterop.GetIterAtLine(_buffer, line);
        if (!end.EndsLine())
            end.ForwardToLineEnd();
        return end.GetOffset() - start.GetOffset();
    }
}
