// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.TextUtilities (not served): the line-break helper.
namespace ICSharpCode.AvalonEdit.Document;

public static class TextUtilities
{
    /// <summary>The line break that ends the given line (1-based), else the one before it; "\r\n" when the
    /// document has none.</summary>
    public static string GetNewLineFromDocument(TextDocument document, int lineNumber)
    {
        foreach (var number in new[] { lineNumber, lineNumber - 1 })
        {
            if (number < 1 || number >= document.LineCount) continue;
            var line = document.GetLineByNumber(number);
            int end = line.Offset + line.Length;
            int breakLength = document.GetLineByNumber(number + 1).Offset - end;
            return document.GetText(end, breakLength);
        }
        return "\r\n";
    }
}
