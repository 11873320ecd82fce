// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.TextDocument (not served): the text as a string,
// changed only through Replace, with its lines, anchors, undo stack and change events.
using System.Text;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// Any thread may use this document; AvalonEdit throws when its document is used from a thread
/// other than the one that owns it.
/// </summary>
public sealed class TextDocument
{
    private readonly StringBuilder _text = new();
    private readonly List<WeakReference<TextAnchor>> _anchors = new();
    private List<int>? _lineStarts;
    private int _updateDepth;
    private bool _changedInUpdate;

    public TextDocument() => UndoStack.Attach(this);

    public TextDocument(string text) : this() => _text.Append(text);

    public event EventHandler<DocumentChangeEventArgs>? Changing;

    public event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>Raised once per change, or once at the end of an update that changed the text.</summary>
    public event EventHandler? TextChanged;

    public UndoStack UndoStack { get; } = new();

    public string Text
    {
        get => _text.ToString();
        // Null is taken as empty text here; AvalonEdit throws ArgumentNullException.
        set => Replace(0, _text.Length, value ?? string.Empty);
    }

    public int TextLength => _text.Length;

    public int LineCount => LineStarts.Count;

    private List<int> LineStarts
    {
        get
        {
            if (_lineStarts is not null) return _lineStarts;
            var starts = new List<int> { 0 };
            for (int i = 0; i < _text.Length; i++)
            {
                if (_text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n') i++;
                if (_text[i] is '\n' or '\r') starts.Add(i + 1);
            }
            return _lineStarts = starts;
        }
    }

    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts;
        if (number < 1 || number > starts.Count) throw new ArgumentOutOfRangeException(nameof(number));
        int start = starts[number - 1];
        int end = number < starts.Count ? starts[number] : _text.Length;
        while (end > start && _text[end - 1] is '\n' or '\r') end--;
        return new DocumentLine(number, start, end - start);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        int index = LineStarts.BinarySearch(offset);
        return GetLineByNumber(index >= 0 ? index + 1 : ~index);
    }

    public string GetText(int offset, int length) => _text.ToString(offset, length);

    public string GetText(DocumentLine line) => GetText(line.Offset, line.Length);

    public TextAnchor CreateAnchor(int offset)
    {
        if (offset < 0 || offset > _text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        var anchor = new TextAnchor(offset);
        _anchors.Add(new WeakReference<TextAnchor>(anchor));
        return anchor;
    }

    public void Replace(int offset, int length, string text)
    {
        if (offset < 0 || length < 0 || offset + length > _text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        // Null text is taken as empty here; AvalonEdit throws ArgumentNullException.
        text ??= string.Empty;
        var removed = _text.ToString(offset, length);
        if (removed.Length == 0 && text.Length == 0) return;
        var args = new DocumentChangeEventArgs(offset, removed, text);
        Changing?.Invoke(this, args);
        _text.Remove(offset, length).Insert(offset, text);
        _lineStarts = null;
        _anchors.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in _anchors)
            if (weak.TryGetTarget(out var anchor)) anchor.Update(offset, length, text.Length);
        UndoStack.Push(offset, removed, text);
        Changed?.Invoke(this, args);
        if (_updateDepth > 0) _changedInUpdate = true;
        else TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Groups the changes until disposed: one undo step, one TextChanged.</summary>
    public IDisposable RunUpdate()
    {
        if (_updateDepth++ == 0) UndoStack.StartGroup();
        return new Update(this);
    }

    private sealed class Update(TextDocument document) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            if (--document._updateDepth > 0) return;
            document.UndoStack.EndGroup();
            if (!document._changedInUpdate) return;
            document._changedInUpdate = false;
            document.TextChanged?.Invoke(document, EventArgs.Empty);
        }
    }
}
