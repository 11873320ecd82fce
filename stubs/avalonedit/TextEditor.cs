// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.TextEditor (not served): the editor control over WPF's own
// TextBox. Its TextDocument holds the text; the box's edits are applied to the document as replaces, and the
// document's own changes (replaces, undo, redo) are shown in the box.
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : ContentControl
{
    private TextDocument _document = new();
    private bool _fromBox;
    private bool _toBox;

    public TextEditor()
    {
        TextArea = new TextArea(() => _document);
        Content = TextArea;
        Box.SetBinding(Control.BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { Source = this });
        Box.SetBinding(Control.PaddingProperty, new System.Windows.Data.Binding(nameof(Padding)) { Source = this });
        Box.TextChanged += OnBoxTextChanged;
        Attach(_document);
    }

    private TextBox Box => TextArea.Box;

    public TextArea TextArea { get; }

    /// <summary>The text changed (by typing or through the document).</summary>
    public event EventHandler? TextChanged;

    /// <summary>Another document was set.</summary>
    public event EventHandler? DocumentChanged;

    public TextDocument Document
    {
        get => _document;
        set
        {
            // A null document is replaced by an empty one here; AvalonEdit accepts null and leaves
            // the editor without a document.
            value ??= new TextDocument();
            if (ReferenceEquals(value, _document)) return;
            Detach(_document);
            _document = value;
            Attach(value);
            ShowDocumentText();
            DocumentChanged?.Invoke(this, EventArgs.Empty);
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string Text
    {
        get => _document.Text;
        // This neither clears the undo history nor moves the caret to the start, as AvalonEdit's
        // editor does after setting Text.
        set => _document.Text = value ?? string.Empty;
    }

    public bool IsReadOnly
    {
        get => Box.IsReadOnly;
        set => Box.IsReadOnly = value;
    }

    public bool WordWrap
    {
        get => Box.TextWrapping == TextWrapping.Wrap;
        set => Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    /// <summary>Kept; the TextBox has no line-number margin.</summary>
    public bool ShowLineNumbers { get; set; }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => Box.HorizontalScrollBarVisibility;
        set => Box.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => Box.VerticalScrollBarVisibility;
        set => Box.VerticalScrollBarVisibility = value;
    }

    public int CaretOffset
    {
        get => Box.CaretIndex;
        set => Box.CaretIndex = value;
    }

    public int SelectionStart => Box.SelectionStart;

    public int SelectionLength => Box.SelectionLength;

    public string SelectedText => Box.SelectedText;

    public double VerticalOffset => Box.VerticalOffset;

    public double ExtentHeight => Box.ExtentHeight;

    public double ViewportHeight => Box.ViewportHeight;

    public void Select(int start, int length) => Box.Select(start, length);

    public void ScrollToVerticalOffset(double offset) => Box.ScrollToVerticalOffset(offset);

    /// <summary>Scrolls the 1-based line into view.</summary>
    public void ScrollToLine(int line) => Box.ScrollToLine(Math.Max(0, line - 1));

    public void Cut() => Box.Cut();

    public void Copy() => Box.Copy();

    public void Paste() => Box.Paste();

    public bool Undo() => _document.UndoStack.Undo();

    public bool Redo() => _document.UndoStack.Redo();

    private void Attach(TextDocument document)
    {
        document.Changed += OnDocumentChanged;
        document.TextChanged += OnDocumentTextChanged;
        ShowDocumentText();
    }

    private void Detach(TextDocument document)
    {
        document.Changed -= OnDocumentChanged;
        document.TextChanged -= OnDocumentTextChanged;
    }

    // A change the box made is applied to the document as replaces, in the box's order.
    private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_toBox) return;
        _fromBox = true;
        try
        {
            var text = Box.Text;
            using (_document.RunUpdate())
            {
                foreach (var change in e.Changes)
                    _document.Replace(change.Offset, change.RemovedLength, text.Substring(change.Offset, change.AddedLength));
            }
            // Anything the change list left out is mended by one whole replace.
            if (!string.Equals(_document.Text, text, StringComparison.Ordinal)) _document.Text = text;
        }
        finally
        {
            _fromBox = false;
        }
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_fromBox) return;
        int caret = Box.CaretIndex;
        _toBox = true;
        try
        {
            Box.Select(e.Offset, e.RemovedText.TextLength);
            Box.SelectedText = e.InsertedText.Text;
        }
        finally
        {
            _toBox = false;
        }
        int delta = e.InsertedText.TextLength - e.RemovedText.TextLength;
        Box.Select(Math.Clamp(caret > e.Offset ? caret + delta : caret, 0, Box.Text.Length), 0);
    }

    private void OnDocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, EventArgs.Empty);

    private void ShowDocumentText()
    {
        _toBox = true;
        try
        {
            Box.Text = _document.Text;
        }
        finally
        {
            _toBox = false;
        }
    }
}
