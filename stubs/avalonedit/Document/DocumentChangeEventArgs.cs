// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.DocumentChangeEventArgs (not served): one replace.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;

    public ITextSource RemovedText { get; } = new StringTextSource(removedText);

    public ITextSource InsertedText { get; } = new StringTextSource(insertedText);
}
