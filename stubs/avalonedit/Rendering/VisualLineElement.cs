// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.VisualLineElement (not served): one run of a line
// (document offsets) and its look.
namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class VisualLineElement(int startOffset, int endOffset)
{
    public int StartOffset { get; } = startOffset;

    public int EndOffset { get; } = endOffset;

    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}
