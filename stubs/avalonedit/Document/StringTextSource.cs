// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.StringTextSource (not served): a string as an ITextSource.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class StringTextSource(string text) : ITextSource
{
    public string Text { get; } = text;

    public int TextLength => Text.Length;

    public int IndexOfAny(char[] anyOf, int startIndex, int count) => Text.IndexOfAny(anyOf, startIndex, count);
}
