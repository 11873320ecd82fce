using TalviDex;
using Gdk;
using Gtk;
using Markdly.Services;
using Markdly.Services.Editor;

using MdKey = Markdly.Services.Editor.Key;
using MdKeyModifiers = Markdly.Services.Editor.KeyModifiers;

namespace Markdly.Views.Editor;

/// <summary>Source pane: a <see cref="TextView"/> over a <see cref="TextBuffer"/> with selection,
/// caret, replace-document and colourizer support, plus list continuation and renumbering.</summary>
internal sealed class MarkdownSourceEditor : ScrolledWindow, IMarkdownSourceEditor
{
    private readonly TextView _textView;
    // One buffer per open document. The text view always displays `_buffer`; other tabs keep
    // their own, each with its own colourizer.
    private readonly Dictionary<TextBuffer, MarkdownColorizer?> _colorizers = new();
    private TextBuffer _buffer;
    private readonly CssProvider _fontCss = CssProvider.New();
    private MarkdownColorizer? _colorizer;
    private Func<bool>? _highlightEnabled;
    private bool _isLightAppearance;
    private double _fontSize = 14;
    private string _fontFamily = "JetBrains Mono, monospace";
    private bool _suppressTextChanged;
    private bool _inUserAction;
    private string? _beforeStructuralEdit;
    private bool _applyingRenumber;
    private int _listRenumberSuppressed;
    private readonly UiTimer _highlightDebounce = new();
    private bool _preeditActive;
    private bool _hasAstral;
    private bool _astralStale = true;
    private bool _syncScrolling;
    private bool _topLineReportPending;
    private (TextBuffer? Buffer, int Top, int Bottom) _lastPainted;
    private bool _layoutRecolorPending;
    private bool _scrollRecolorPending;

    /// <summary>
    /// A snapshot is taken only once per user action, and never while a renumber or a suppressed
    /// rewrite is running, so the renumbering never reacts to its own output.
    /// </summary>
    private bool WantsRenumberSnapshot =>
        _inUserAction && _beforeStructuralEdit is null && !_applyingRenumber && _listRenumberSuppressed == 0;

    public MarkdownSourceEditor()
    {
        _buffer = CreateBuffer();
        _textView = TextView.NewWithBuffer(_buffer);
        _textView.Monospace = true;
        _textView.WrapMode = WrapMode.Word;
        _textView.LeftMargin = 16;
        _textView.TopMargin = 12;
        _textView.Hexpand = true;
        _textView.Vexpand = true;
        _textView.AddCssClass("md-editor");
        _textView.OnPreeditChanged += (_, args) => _preeditActive = !string.IsNullOrEmpty(args.Preedit);
        SetChild(_textView);
        SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        Hexpand = true;
        Vexpand = true;
        ApplyFontCss();

        var scroll = GetVadjustment();
        if (scroll is not null)
        {
            scroll.OnValueChanged += (_, _) =>
            {
                ScheduleScrollRecolor();
                // Programmatic sync scrolls are feedback of the other pane's wheel.
                if (!_syncScrolling) ScheduleTopLineReport();
            };
            scroll.OnChanged += (_, _) =>
            {
                // Document-height or pane resize changes must restyle rows that just
                // scrolled into view.
                ScheduleLayoutRecolor();
            };
        }

        _highlightDebounce.Interval = TimeSpan.FromMilliseconds(120);
        _highlightDebounce.Tick += () =>
        {
            // Stopping here makes the timer fire once per burst of edits. ScheduleHighlight
            // restarts it on each change, so a new 120 ms wait begins.
            _highlightDebounce.Stop();
            // Fence state depends on the whole text, so it is rebuilt from the full buffer before
            // the visible rows are recoloured.
            _colorizer?.RebuildFenceState(_buffer.Text ?? string.Empty);
            RecolorViewport();
        };
    }

    /// <summary>Make a buffer for a new document tab, wired to this editor's change,
    /// user-action and undo-state notifications.</summary>
    public TextBuffer CreateBuffer()
    {
        var buffer = TextBuffer.New(null);
        buffer.EnableUndo = true;
        buffer.OnChanged += (sender, _) =>
        {
            // Only the displayed buffer's changes concern the open document.
            if (!ReferenceEquals(sender, _buffer)) return;
            _astralStale = true;
            // Suppressed changes still mark the surrogate cache stale above, since the text did
            // change.
            if (_suppressTextChanged) return;
            TextChanged?.Invoke(this, EventArgs.Empty);
            TextEdited?.Invoke(this, EventArgs.Empty);
            ScheduleHighlight();
        };
        // A user action starts with no structural snapshot.
        buffer.OnBeginUserAction += (sender, _) =>
        {
            if (!ReferenceEquals(sender, _buffer)) return;
            _inUserAction = true;
            _beforeStructuralEdit = null;
        };
        // Snapshot the text on entering a structural edit, before the edit shifts the numbers.
        GtkTextIterInterop.ConnectBeforeInsertText(buffer, (bufferPtr, hasLineBreak) =>
        {
            // Native signals carry only the buffer pointer, so they are compared with the shown
            // buffer's handle. Offstage tabs share these handlers.
            if (bufferPtr != _buffer.Handle.DangerousGetHandle() || !WantsRenumberSnapshot) return;
            // Only an insert containing a line break can change list structure. Edits within a
            // single line skip the snapshot, and so skip renumbering.
            if (hasLineBreak) _beforeStructuralEdit = _buffer.Text ?? string.Empty;
        });
        GtkTextIterInterop.ConnectBeforeDeleteRange(buffer, (bufferPtr, spansLines) =>
        {
            if (bufferPtr != _buffer.Handle.DangerousGetHandle() || !WantsRenumberSnapshot) return;
            if (spansLines) _beforeStructuralEdit = _buffer.Text ?? string.Empty;
        });
        buffer.OnEndUserAction += (sender, _) =>
        {
            if (!ReferenceEquals(sender, _buffer)) return;
            _inUserAction = false;
            var snapshot = _beforeStructuralEdit;
            _beforeStructuralEdit = null;
            // The flags are checked again here because a renumber or a suppressed scope may have
            // started after the snapshot was taken.
            if (snapshot is null || _applyingRenumber || _listRenumberSuppressed > 0) return;
            // Runs after EndUserAction, so the renumber splices happen outside the user action
            // that triggered them.
            RenumberListsAfter(snapshot);
        };
        buffer.OnNotify += (sender, args) =>
        {
            // An offstage buffer's undo history is not this tab's concern.
            if (!ReferenceEquals(sender, _buffer)) return;
            var name = args.Pspec.GetName();
            if (name is "can-undo" or "can-redo") UndoStateChanged?.Invoke();
        };
        return buffer;
    }

    /// <summary>The buffer currently shown.</summary>
    public TextBuffer Buffer => _buffer;

    /// <summary>Load seed text into a per-document buffer.</summary>
    public static void SeedBuffer(TextBuffer buffer, string text) =>
        buffer?.SetText(text ?? string.Empty, -1);

    /// <summary>Show another document's buffer and colourise it.</summary>
    public void AttachBuffer(TextBuffer buffer)
    {
        // Re-attaching the buffer already shown is a no-op, which avoids a rebuild and recolour.
        if (buffer is null || ReferenceEquals(buffer, _buffer)) return;
        _buffer = buffer;
        _astralStale = true;
        _textView.SetBuffer(buffer);
        _colorizer = EnsureColorizer(buffer);
        // A pending debounce from the previous buffer is cancelled. This buffer is colourised
        // synchronously just below.
        _highlightDebounce.Stop();
        _colorizer?.RebuildFenceState(buffer.Text ?? string.Empty);
        RecolorViewport();
    }

    /// <summary>Drop the colourizer for a closed document's buffer.</summary>
    public void ForgetBuffer(TextBuffer buffer)
    {
        // Only the colourizer entry is removed. The buffer itself stays with whoever holds it.
        if (buffer is not null) _colorizers.Remove(buffer);
    }

    /// <summary>Vertical scroll offset in pixels, clamped to the document.</summary>
    public double VerticalScrollOffset
    {
        get => GetVadjustment()?.Value ?? 0;
        set
        {
            var adjustment = GetVadjustment();
            if (adjustment is null) return;
            // The upper bound is clamped to zero when the content is shorter than the page, so the
            // offset never goes negative.
            var max = Math.Max(0, adjustment.Upper - adjustment.PageSize);
            adjustment.Value = Math.Clamp(value, 0, max);
        }
    }

    private MarkdownColorizer? EnsureColorizer(TextBuffer buffer)
    {
        // Until EnableSyntaxHighlighting has run, no colourizer is created or cached, so a later
        // enable builds one fresh.
        if (_highlightEnabled is null) return null;
        if (_colorizers.TryGetValue(buffer, out var existing)) return existing;
        var colorizer = new MarkdownColorizer(
            buffer,
            () => _highlightEnabled?.Invoke() ?? true);
        colorizer.SetAppearance(_isLightAppearance);
        _colorizers[buffer] = colorizer;
        return colorizer;
    }

    public string Text
    {
        get => _buffer.Text ?? string.Empty;
        set
        {
            // The suppression flag keeps the buffer's OnChanged from raising TextEdited for a
            // programmatic load. TextChanged and TextReset are raised once afterwards instead.
            _suppressTextChanged = true;
            try { _buffer.SetText(value ?? string.Empty, -1); }
            finally { _suppressTextChanged = false; }
            TextChanged?.Invoke(this, EventArgs.Empty);
            TextReset?.Invoke(this, EventArgs.Empty);
            // The fence state is rebuilt at once rather than debounced, because the whole text was
            // replaced.
            _colorizer?.RebuildFenceState(_buffer.Text ?? string.Empty);
            RecolorViewport();
        }
    }

    public string SelectedText
    {
        get
        {
            if (!_buffer.HasSelection) return string.Empty;
            var start = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert());
            var end = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetSelectionBound());
            return _buffer.GetText(end, start, false) ?? string.Empty;
        }
    }

    public int CaretIndex
    {
        // Buffer offsets count Unicode scalars. Callers use UTF-16 indices, so every offset
        // crosses ToUtf16Index or ToBufferOffset.
        get => ToUtf16Index(GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert()).GetOffset());
        set
        {
            // The clamp is on the buffer offset, so an out-of-range index lands at the start or
            // the end of the text.
            var offset = Math.Clamp(ToBufferOffset(value), 0, _buffer.GetCharCount());
            var iter = GtkTextIterInterop.GetIterAtOffset(_buffer, offset);
            _buffer.PlaceCursor(iter);
        }
    }

    public int SelectionStart
    {
        get
        {
            var a = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert()).GetOffset();
            var b = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetSelectionBound()).GetOffset();
            return ToUtf16Index(Math.Min(a, b));
        }
        set => SetSelectionEndpoints(value, SelectionEnd);
    }

    public int SelectionEnd
    {
        get
        {
            var a = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert()).GetOffset();
            var b = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetSelectionBound()).GetOffset();
            return ToUtf16Index(Math.Max(a, b));
        }
        set => SetSelectionEndpoints(SelectionStart, value);
    }

    public void Select(int start, int end) => SetSelectionEndpoints(start, end);

    private void SetSelectionEndpoints(int start, int end)
    {
        var max = _buffer.GetCharCount();
        var lo = Math.Clamp(ToBufferOffset(Math.Min(start, end)), 0, max);
        var hi = Math.Clamp(ToBufferOffset(Math.Max(start, end)), 0, max);
        var startIter = GtkTextIterInterop.GetIterAtOffset(_buffer, lo);
        var endIter = GtkTextIterInterop.GetIterAtOffset(_buffer, hi);
        _buffer.SelectRange(endIter, startIter);
    }

    public double FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value <= 0 ? 14 : value;
            ApplyFontCss();
        }
    }

    public string FontFamily
    {
        get => _fontFamily;
        set
        {
            _fontFamily = string.IsNullOrWhiteSpace(value) ? "monospace" : value;
            ApplyFontCss();
        }
    }

    public bool IsReadOnly
    {
        get => !_textView.Editable;
        set => _textView.Editable = !value;
    }

    public bool CanUndo => _buffer.CanUndo;
    public bool CanRedo => _buffer.CanRedo;
    public event Action? UndoStateChanged;
    public void Focus() => _textView.GrabFocus();

    public void Undo()
    {
        if (_buffer.CanUndo) _buffer.Undo();
    }

    public void Redo()
    {
        if (_buffer.CanRedo) _buffer.Redo();
    }

    public void ReplaceDocument(string newText)
    {
        var before = _buffer.Text ?? string.Empty;
        var splice = TextSplice.Between(before, newText ?? string.Empty);
        // A null splice means the texts are equal, so no edit or user action is made and the undo
        // stack is untouched.
        if (splice is null) return;
        // Preserve caret/selection across the style apply — bulk SetText resets it to 0.
        ReplaceRange(splice.Value.Start, splice.Value.RemovedLength, splice.Value.Inserted);
    }

    public void ReplaceDocument(string newText, int selectStart, int selectEnd)
    {
        var before = _buffer.Text ?? string.Empty;
        var splice = TextSplice.Between(before, newText ?? string.Empty);
        // With no text change, only the requested selection is applied.
        if (splice is null) { Select(selectStart, selectEnd); return; }
        // A selection outside the replaced span is parked next to it while the splice
        // runs, so the selection marks have somewhere to land.
        if (SelectionStart != SelectionEnd && selectEnd != selectStart)
            HoldSelectionOutside(before, splice.Value.Start, splice.Value.Start + splice.Value.RemovedLength);
        ReplaceRange(splice.Value.Start, splice.Value.RemovedLength, splice.Value.Inserted);
        Select(selectStart, selectEnd);
    }

    /// <summary>Select the character just past <paramref name="end"/> — or, at the end of the
    /// text, the one just before <paramref name="start"/> — so a selection lies outside an
    /// about-to-run splice until the caller places its own selection.</summary>
    private void HoldSelectionOutside(string text, int start, int end)
    {
        // If the span reaches the end of the text, the selection falls back to the character
        // before start. With start 0 as well, nothing is held.
        if (end < text.Length)
        {
            // The held selection takes a whole surrogate pair, so it never splits one.
            var width = char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1;
            Select(end, end + width);
            return;
        }
        if (start > 0)
        {
            var width = char.IsLowSurrogate(text[start - 1]) && start > 1 ? 2 : 1;
            Select(start - width, start);
        }
    }

    public event EventHandler? TextChanged;
    /// <summary>A real user edit (typing, paste, style apply) — NOT a programmatic
    /// document load.</summary>
    public event EventHandler? TextEdited;
    /// <summary>The whole buffer was replaced programmatically (document load, tab switch).</summary>
    public event EventHandler? TextReset;

    /// <summary>Replace a character range with new text as one user action.</summary>
    public void ReplaceRange(int offset, int length, string text)
    {
        var max = _buffer.GetCharCount();
        var start = Math.Clamp(ToBufferOffset(offset), 0, max);
        // The end is clamped to at least start, so a negative length or an overflow past the end
        // deletes nothing rather than deleting backwards.
        var end = Math.Clamp(ToBufferOffset(offset + Math.Max(0, length)), start, max);
        _buffer.BeginUserAction();
        try
        {
            if (end > start)
            {
                var startIter = GtkTextIterInterop.GetIterAtOffset(_buffer, start);
                var endIter = GtkTextIterInterop.GetIterAtOffset(_buffer, end);
                _buffer.Delete(startIter, endIter);
            }
            if (!string.IsNullOrEmpty(text))
            {
                // The iterator is fetched again after the delete, because deleting invalidates
                // earlier iterators.
                var insertIter = GtkTextIterInterop.GetIterAtOffset(_buffer, start);
                _buffer.Insert(insertIter, text, -1);
            }
        }
        finally
        {
            _buffer.EndUserAction();
        }
    }

    /// <summary>The line at the top of the viewport and how far down it it is scrolled,
    /// as a fraction of its height.</summary>
    public event Action<int, double>? TopLineChanged;

    /// <summary>Report the top line once, idle-deferred, after a user scroll.</summary>
    private void ScheduleTopLineReport()
    {
        // While a report is pending, further scroll ticks are merged into it. The report reads the
        // position when it runs, not when it was scheduled.
        if (_topLineReportPending || TopLineChanged is null) return;
        _topLineReportPending = true;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_HIGH_IDLE, () =>
        {
            _topLineReportPending = false;
            var (line, fraction) = TopLine;
            TopLineChanged?.Invoke(line, fraction);
            return false;
        });
    }

    public (int Line, double Fraction) TopLine
    {
        get
        {
            var offset = GetVadjustment()?.Value ?? 0;
            var top = GtkTextIterInterop.GetIterAtLocation(_textView, 0, (int)Math.Floor(offset));
            _textView.GetLineYrange(top, out var lineTop, out var lineHeight);
            return SplitScrollMath.TopLine(offset, top.GetLine(), lineTop, lineHeight);
        }
    }

    public void ScrollToTopLine(int line, double fraction)
    {
        var target = OffsetForTopLine(line, fraction);
        SetScrollSilently(target);
        // The programmatic jump can land before this pane has laid out its own rows;
        // placement can shift afterwards, so retry once the layout has caught up.
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            var current = OffsetForTopLine(line, fraction);
            // A second set happens only if the line's layout moved by more than half a pixel, so a
            // settled layout causes no extra scroll event.
            if (Math.Abs(current - target) > 0.5) SetScrollSilently(current);
            return false;
        });
    }

    private double OffsetForTopLine(int line, double fraction)
    {
        // The line is 1-based from callers and clamped into the buffer's lines. Example: line 0 or
        // 1 gives index 0, and a line past the end gives the last line.
        var index = Math.Clamp(line - 1, 0, Math.Max(0, _buffer.GetLineCount() - 1));
        var iter = GtkTextIterInterop.GetIterAtLine(_buffer, index);
        _textView.GetLineYrange(iter, out var lineTop, out var lineHeight);
        return SplitScrollMath.OffsetFor(index + 1, fraction, lineTop, lineHeight);
    }

    private void SetScrollSilently(double offset)
    {
        // This flag stops the value-changed handler from reporting a top line back to the other
        // pane, which would otherwise loop.
        _syncScrolling = true;
        try { VerticalScrollOffset = offset; }
        finally { _syncScrolling = false; }
    }

    /// <summary>Return-key list continuation. True when the key was consumed by a
    /// continuation/empty-item outdent; false falls through to a plain newline.</summary>
    public bool TryContinueListOnEnter()
    {
        // While an input-method composition is in progress, Enter belongs to the composition.
        if (!_textView.Editable || _preeditActive) return false;
        var source = _buffer.Text ?? string.Empty;
        // The list rules work on the caret's line; a selection gets a plain newline.
        int line = LineOf(source, SelectionStart), lineStart = LineStart(source, line);
        if (SelectionStart != SelectionEnd
            || MarkdownListEditing.Enter(new StringLines(source), line, SelectionStart - lineStart) is not { } result)
            return false;
        // One user action, with no renumbering over the continuation's own output.
        using (WithoutListRenumbering())
        {
            ReplaceRange(lineStart + result.Column, result.RemoveLength, result.Insert);
        }
        CaretIndex = lineStart + result.CaretColumn;
        // Keep the moved caret on screen.
        _textView.ScrollMarkOnscreen(_buffer.GetInsert());
        return true;
    }

    private static int LineOf(string text, int offset) => text.AsSpan(0, Math.Clamp(offset, 0, text.Length)).Count('\n');

    private static int LineStart(string text, int line)
    {
        int start = 0;
        for (int i = 0; i < line && start <= text.Length; i++) start = text.IndexOf('\n', start) + 1;
        return start;
    }

    /// <summary>Bracket a programmatic structural rewrite so the list renumbering does not
    /// run over its output.</summary>
    public IDisposable WithoutListRenumbering()
    {
        // This is a counter, not a flag, so nested scopes work: renumbering comes back only when
        // the last one is disposed.
        _listRenumberSuppressed++;
        return new Scope(() => _listRenumberSuppressed--);
    }

    private void RenumberListsAfter(string before)
    {
        var source = _buffer.Text ?? string.Empty;
        var edits = MarkdownListEditing.Renumber(new StringLines(source), LineOf(source, CaretIndex));
        if (edits.Count == 0) return;
        // Makes WantsRenumberSnapshot false, so the deletes and inserts below cannot arm another
        // renumber.
        _applyingRenumber = true;
        try
        {
            // Back to front, so earlier offsets stay valid.
            for (var i = edits.Count - 1; i >= 0; i--)
                SpliceInPlace(LineStart(source, edits[i].Line) + edits[i].Column, edits[i].Length, edits[i].Number);
        }
        finally
        {
            _applyingRenumber = false;
        }
    }

    /// <summary>A buffer splice with no whole-document save and restore, so the caret
    /// and selection persist through the edit. Offsets are document UTF-16 indices;
    /// buffer offsets count scalars.</summary>
    private void SpliceInPlace(int offset, int length, string text)
    {
        var count = _buffer.GetCharCount();
        var start = Math.Clamp(ToBufferOffset(offset), 0, count);
        var end = Math.Clamp(ToBufferOffset(offset + Math.Max(0, length)), start, count);
        // Caret and anchor are read before the edit, because the Moved mapping below works on
        // pre-splice offsets.
        var caret = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert()).GetOffset();
        var anchor = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetSelectionBound()).GetOffset();
        if (end > start)
            _buffer.Delete(GtkTextIterInterop.GetIterAtOffset(_buffer, start), GtkTextIterInterop.GetIterAtOffset(_buffer, end));
        if (!string.IsNullOrEmpty(text))
            _buffer.Insert(GtkTextIterInterop.GetIterAtOffset(_buffer, start), text, -1);
        // Marks outside the replaced range shift with it. A mark inside
        // it would otherwise collapse to its end, so that one case is placed here.
        var inserted = _buffer.GetCharCount() - (count - (end - start));
        // Maps a pre-splice scalar offset to its post-splice place. Before the range it stays put;
        // at or past the end it shifts by the length change; inside it keeps its distance from
        // start, capped at the inserted length. Example: start 10, end 14, inserted 2, so a mark
        // at 20 moves to 18 and a mark at 13 moves to 12.
        int Moved(int at) => at <= start ? at : at >= end ? at + inserted - (end - start)
            : start + Math.Min(at - start, inserted);
        _buffer.SelectRange(
            GtkTextIterInterop.GetIterAtOffset(_buffer, Moved(caret)),
            GtkTextIterInterop.GetIterAtOffset(_buffer, Moved(anchor)));
    }

    private bool HasAstral()
    {
        // The result is cached until the next change or buffer swap marks it stale, so the
        // full-text scan runs at most once per edit rather than once per conversion.
        if (!_astralStale) return _hasAstral;
        _astralStale = false;
        // Buffer offsets count scalars; only surrogate pairs make them differ from UTF-16 indices.
        var text = _buffer.Text;
        // If no surrogate is present, scalar offsets equal UTF-16 indices and both conversions
        // return their input unchanged.
        _hasAstral = !string.IsNullOrEmpty(text) && text.Any(char.IsSurrogate);
        return _hasAstral;
    }

    private int ToBufferOffset(int utf16Index)
    {
        if (!HasAstral()) return utf16Index;
        var text = _buffer.Text ?? string.Empty;
        // Indices past the end are clamped to the text length, so the result never exceeds the
        // scalar count.
        var limit = Math.Clamp(utf16Index, 0, text.Length);
        var scalars = 0;
        for (var i = 0; i < limit; i++)
        {
            // A surrogate pair counts as one scalar. A lone surrogate counts as one char, so
            // malformed text still maps monotonically.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
            scalars++;
        }
        return scalars;
    }

    private int ToUtf16Index(int bufferOffset)
    {
        if (!HasAstral()) return bufferOffset;
        var text = _buffer.Text ?? string.Empty;
        // A zero or negative offset maps to 0. An offset past the end stops the loop at
        // text.Length.
        if (bufferOffset <= 0) return 0;
        var scalars = 0;
        var i = 0;
        while (i < text.Length && scalars < bufferOffset)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i += 2;
            else i++;
            scalars++;
        }
        return i;
    }

    /// <summary>Scroll the caret (the insert mark) into view.</summary>
    public void ScrollToCaret()
    {
        var iter = GtkTextIterInterop.GetIterAtMark(_buffer, _buffer.GetInsert());
        _textView.ScrollToIter(iter, 0.0, false, 0.0, 0.0);
    }

    public void EnableSyntaxHighlighting(Func<bool> enabled)
    {
        _highlightEnabled = enabled;
        _colorizer = EnsureColorizer(_buffer);
        _colorizer?.RebuildFenceState(_buffer.Text ?? string.Empty);
        RecolorViewport();
    }

    public void SetAppearance(bool isLight)
    {
        _isLightAppearance = isLight;
        foreach (var colorizer in _colorizers.Values) colorizer.SetAppearance(isLight);
    }

    public void RefreshHighlighting()
    {
        _colorizer?.RebuildFenceState(_buffer.Text ?? string.Empty);
        RecolorViewport();
    }

    private void ScheduleHighlight()
    {
        _highlightDebounce.Stop();
        _highlightDebounce.Start();
    }

    private void RecolorViewport()
    {
        if (_colorizer is null) return;
        var (top, bottom) = VisibleLineRange();
        // Paint a generous slack band around the viewport so small scrolls don't
        // need a recolor.
        _colorizer.ColorizeRange(top - 5, bottom + 5);
        _lastPainted = (_buffer, top, bottom);
    }

    /// <summary>Recolour the viewport once, idle-deferred, after a scroll.</summary>
    private void ScheduleScrollRecolor()
    {
        if (_scrollRecolorPending || _colorizer is null) return;
        _scrollRecolorPending = true;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_HIGH_IDLE, () =>
        {
            _scrollRecolorPending = false;
            RecolorViewport();
            return false;
        });
    }

    /// <summary>Relayout moved the viewport under unchanged content (pane resize, line wrap
    /// at a new width): recolour once idle if the visible band differs from the last one painted.</summary>
    private void ScheduleLayoutRecolor()
    {
        if (_layoutRecolorPending || _colorizer is null) return;
        _layoutRecolorPending = true;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            _layoutRecolorPending = false;
            if (_colorizer is null) return false;
            var (top, bottom) = VisibleLineRange();
            // Recolours only if the buffer or the visible line band changed since the last paint.
            if (!ReferenceEquals(_lastPainted.Buffer, _buffer) ||
                _lastPainted.Top != top || _lastPainted.Bottom != bottom)
                RecolorViewport();
            return false;
        });
    }

    private (int Top, int Bottom) VisibleLineRange()
    {
        try
        {
            var vadj = GetVadjustment();
            var topY = (int)(vadj?.Value ?? 0);
            var height = (int)(vadj?.PageSize ?? 0);
            _textView.WindowToBufferCoords(TextWindowType.Text, 0, 0, out var _, out var bufY);
            var topIter = GtkTextIterInterop.GetIterAtLocation(_textView, 0, Math.Max(0, topY));
            // The height is at least 1, so an unallocated pane still probes a row below the top.
            var bottomIter = GtkTextIterInterop.GetIterAtLocation(_textView, 0, Math.Max(0, topY + Math.Max(height, 1)));
            var top = topIter.GetLine();
            var bottom = bottomIter.GetLine();
            if (bottom < top) (top, bottom) = (bottom, top);
            return (top, bottom);
        }
        catch
        {
            // If the layout query throws, the first 200 lines (or fewer) are assumed visible.
            return (0, Math.Min(200, Math.Max(0, _buffer.GetLineCount() - 1)));
        }
    }

    private void ApplyFontCss()
    {
        var css = FormattableString.Invariant($".md-editor, .md-editor text {{ font-family: {_fontFamily}; font-size: {_fontSize:0.#}pt; }}");
        _fontCss.LoadFromData(css, -1);
        // Priority 600 is above the application priority of 600 minus one, so this font overrides
        // theme rules at that level. AddProvider is repeated on each change with the same
        // provider.
        _textView.GetStyleContext().AddProvider(_fontCss, 600);
    }

    public void AddCaptureKeyHandler(Func<MdKey, MdKeyModifiers, bool> handler)
    {
        var controller = EventControllerKey.New();
        // The capture phase lets shortcuts run before the text view inserts the key.
        controller.SetPropagationPhase(PropagationPhase.Capture);
        controller.OnKeyPressed += (_, args) =>
        {
            var key = GdkKeyMap.MapKey(args.Keyval);
            var modifiers = GdkKeyMap.MapModifiers(args.State);
            try
            {
                return handler(key, modifiers);
            }
            catch
            {
                // A handler that throws counts as not handled, so the key still reaches the text
                // view.
                return false;
            }
        };
        _textView.AddController(controller);
    }

    public TextView TextView => _textView;

    private sealed class Scope(Action end) : IDisposable
    {
        private Action? _end = end;
        /// <summary>
        /// Dispose runs the action once only, so a double dispose cannot drive the counter below
        /// its true value.
        /// </summary>
        public void Dispose() { _end?.Invoke(); _end = null; }
    }
}
