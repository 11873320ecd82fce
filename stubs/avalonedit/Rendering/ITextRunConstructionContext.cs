// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.ITextRunConstructionContext (not served): what a
// colorizer reads while a line is built.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
}
