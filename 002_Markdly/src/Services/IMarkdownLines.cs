namespace Markdly.Services;

/// The lines of a Markdown document, each without its line terminator, read by index
/// (<see cref="MarkdownListEditing"/> works over these alone).
public interface IMarkdownLines
{
    int Count { get; }

    string this[int index] { get; }
}
