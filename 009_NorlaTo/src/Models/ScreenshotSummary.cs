namespace NorlaTo.Models;

/// <summary>One screenshot in the account's cloud library, as the list call returns it; the list gives no pixel sizes, so they are 0.</summary>
public sealed record ScreenshotSummary(string Id, string FileName, int Width, int Height);
