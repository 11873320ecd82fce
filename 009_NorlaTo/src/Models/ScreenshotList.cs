namespace NorlaTo.Models;

/// <summary>
/// The cloud library's screenshots in the shape the library window pages through; <see cref="NextCursor"/> would name a
/// further page, which the list call has none of (null).
/// </summary>
public sealed record ScreenshotList(IReadOnlyList<ScreenshotSummary> Screenshots, string? NextCursor);
