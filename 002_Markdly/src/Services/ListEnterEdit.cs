namespace Markdly.Services;

/// An edit for continuing a list on Enter: the length removed at the column,
/// the text inserted there, and the caret's column afterwards.
public readonly record struct ListEnterEdit(int Column, int RemoveLength, string Insert, int CaretColumn);
