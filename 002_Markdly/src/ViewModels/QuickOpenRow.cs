namespace Markdly.ViewModels;

/// One quick-open match, ready for the row's labels.
public sealed record QuickOpenRow(
    string Path,
    string Name,
    string Directory);
