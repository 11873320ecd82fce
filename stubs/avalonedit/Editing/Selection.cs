// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Editing.Selection (not served): the TextBox's selection.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Selection
{
    private readonly TextBox _box;

    internal Selection(TextBox box) => _box = box;

    public bool IsEmpty => _box.SelectionLength == 0;
}
