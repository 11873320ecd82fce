// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Editing.TextArea (not served): the editing surface, here
// WPF's own TextBox, with its caret, selection and view.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class TextArea : ContentControl
{
    public static readonly DependencyProperty SelectionBrushProperty =
        DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(TextArea),
            new PropertyMetadata(null, (d, e) => ((TextArea)d).Box.SelectionBrush = (Brush?)e.NewValue));

    public static readonly DependencyProperty SelectionForegroundProperty =
        DependencyProperty.Register(nameof(SelectionForeground), typeof(Brush), typeof(TextArea),
            new PropertyMetadata(null, (d, e) => ((TextArea)d).Box.SelectionTextBrush = (Brush?)e.NewValue));

    internal TextArea(Func<TextDocument> document)
    {
        // With the box's own undo off, Ctrl+Z undoes nothing here; AvalonEdit's text area undoes
        // through the document's UndoStack.
        Box = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            IsUndoEnabled = false,
            BorderThickness = new Thickness(0),
        };
        Content = Box;
        Caret = new Caret(Box);
        Selection = new Selection(Box);
        TextView = new TextView(Box, document);
        // Focus given to the area goes to its text box.
        GotKeyboardFocus += (_, e) =>
        {
            if (ReferenceEquals(e.NewFocus, this)) Box.Focus();
        };
    }

    internal TextBox Box { get; }

    public Brush? SelectionBrush
    {
        get => (Brush?)GetValue(SelectionBrushProperty);
        set => SetValue(SelectionBrushProperty, value);
    }

    public Brush? SelectionForeground
    {
        get => (Brush?)GetValue(SelectionForegroundProperty);
        set => SetValue(SelectionForegroundProperty, value);
    }

    /// <summary>The selection's outline; the TextBox draws none.</summary>
    public Pen? SelectionBorder { get; set; }

    public Caret Caret { get; }

    public Selection Selection { get; }

    public TextView TextView { get; }
}
