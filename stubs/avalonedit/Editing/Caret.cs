// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Editing.Caret (not served): the TextBox's caret.
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
    private readonly TextBox _box;

    internal Caret(TextBox box) => _box = box;

    public int Offset
    {
        get => _box.CaretIndex;
        set => _box.CaretIndex = value;
    }

    public Brush CaretBrush
    {
        get => _box.CaretBrush;
        set => _box.CaretBrush = value;
    }

    /// <summary>
    /// Only the caret's line is scrolled into view; AvalonEdit also brings its column into view.
    /// </summary>
    public void BringCaretToView() => _box.ScrollToLine(Math.Max(0, _box.GetLineIndexFromCharacterIndex(_box.CaretIndex)));
}
