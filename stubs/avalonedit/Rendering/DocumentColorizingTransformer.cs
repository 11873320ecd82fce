// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.DocumentColorizingTransformer (not served): a
// colorizer is asked for each line in turn and gives runs their look through ChangeLinePart.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public abstract class DocumentColorizingTransformer
{
    private List<VisualLineElement>? _runs;

    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        if (endOffset <= startOffset) return;
        var run = new VisualLineElement(startOffset, endOffset);
        action(run);
        _runs?.Add(run);
    }

    /// <summary>The runs this colorizer gives the line.</summary>
    internal IReadOnlyList<VisualLineElement> Colorize(ITextRunConstructionContext context, DocumentLine line)
    {
        CurrentContext = context;
        _runs = new();
        try
        {
            ColorizeLine(line);
            return _runs;
        }
        finally
        {
            _runs = null;
        }
    }
}
