// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.TextAnchor (not served): an offset in a TextDocument
// that follows the document's changes; deleted when the text around it is removed.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextAnchor
{
    internal TextAnchor(int offset) => Offset = offset;

    public int Offset { get; private set; }

    public AnchorMovementType MovementType { get; set; }

    public bool IsDeleted { get; private set; }

    internal void Update(int offset, int removedLength, int insertedLength)
    {
        if (IsDeleted || Offset < offset) return;
        if (Offset < offset + removedLength && Offset > offset)
        {
            IsDeleted = true;
            return;
        }
        if (Offset >= offset + removedLength && (Offset > offset || removedLength > 0))
            Offset += insertedLength - removedLength;
        else if (Offset == offset && MovementType != AnchorMovementType.BeforeInsertion)
            Offset += insertedLength;
    }
}
