namespace Markdly.ViewModels;

/// One cloud note, ready for the row's labels.
public sealed record CloudLibraryRow(
    string DocId,
    string Title,
    int    Version,
    string ContentSha256,
    string Subtitle);
