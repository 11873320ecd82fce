// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.AnchorMovementType (not served): where an anchor
// goes when text is inserted at its offset.
namespace ICSharpCode.AvalonEdit.Document;

public enum AnchorMovementType
{
    Default,
    BeforeInsertion,
    AfterInsertion,
}
