namespace Diskaroo.Services;

/// <summary>One path's outcome from <see cref="TrashService.MoveToRecycleBinDetailed"/>: the bytes it freed, or why it stayed.</summary>
public sealed record TrashResult(string Path, bool Success, long BytesFreed, string? Error);
