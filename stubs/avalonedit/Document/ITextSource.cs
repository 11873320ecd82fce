// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.ITextSource (not served): a read-only text.
namespace ICSharpCode.AvalonEdit.Document;

public interface ITextSource
{
    string Text { get; }

    int TextLength { get; }

    /// <summary>The first index in [startIndex, startIndex + count) of any of the characters, or -1.</summary>
    int IndexOfAny(char[] anyOf, int startIndex, int count);
}
