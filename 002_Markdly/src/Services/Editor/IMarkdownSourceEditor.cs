namespace Markdly.Services.Editor;

/// <summary>
/// Abstraction over the native source editor used in edit mode.
/// On .NET GTK4, implemented by <see cref="Markdly.Gtk.GtkSourceEditor"/>.
/// </summary>
public interface IMarkdownSourceEditor
{
    string Text { get; set; }

    /// <summary>Zero-based caret offset (grapheme/char index, not byte offset).</summary>
    int CaretIndex { get; set; }

    int SelectionStart { get; set; }
    int SelectionEnd { get; set; }
    void Select(int start, int end);

    /// <summary>The text between <see cref="SelectionStart"/> and <see cref="SelectionEnd"/>,
    /// or empty when there is no selection.</summary>
    string SelectedText { get; }

    double FontSize { get; set; }
    string FontFamily { get; set; }
    bool IsReadOnly { get; set; }

    void Focus();
    void Undo();
    void Redo();

    /// <summary>
    /// Not limited to user changes, unlike TextEdited; a handler that must ignore programmatic Text
    /// sets belongs on TextEdited.
    /// </summary>
    event EventHandler? TextChanged;

    /// <summary>Fires for text changed by the user only.</summary>
    event EventHandler? TextEdited;

    void ReplaceRange(int offset, int length, string text);
    void ScrollToCaret();
}

/// <summary>Key modifiers, independent of any UI toolkit's enums.</summary>
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// One bit each, so modifiers combine: Control | Shift is 6. None is 0, so test a combination
    /// with a mask rather than equality.
    /// </summary>
    None = 0,
    Alt = 1 << 0,
    Control = 1 << 1,
    Shift = 1 << 2,
    Meta = 1 << 3,
}
