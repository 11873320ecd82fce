namespace NorlaTo.Models;

/// <summary>One screenshot in the account's cloud library, as the list call returns it; sizes are 0 when the server gives none.</summary>
public sealed record ScreenshotSummary(string Id, string FileName, int Width, int Height);
