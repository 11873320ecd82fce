namespace Markdly.Services;

public sealed class OutlineItem
{
    public int Level { get; init; }
    public string Title { get; init; } = "";
    public int Offset { get; init; }

    // Two spaces per level below the top one.
    public string IndentedTitle => new string(' ', (Level - 1) * 2) + Title;
}
