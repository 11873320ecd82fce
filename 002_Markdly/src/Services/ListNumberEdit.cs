namespace Markdly.Services;

/// A numeral within a line's list marker (line, column and length of the
/// old numeral) and the number that replaces it.
public readonly record struct ListNumberEdit(int Line, int Column, int Length, string Number);
