// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.DocumentLine (not served): one line of a
// TextDocument, its number (1-based), start offset and length without the line break.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class DocumentLine(int lineNumber, int offset, int length)
{
    public int LineNumber { get; } = lineNumber;

    public int Offset { get; } = offset;

    public int Length { get; } = length;
}
