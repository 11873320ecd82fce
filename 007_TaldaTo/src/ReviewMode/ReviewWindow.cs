namespace TaldaTo.ReviewMode;

/// <summary>A window review mode is attached to: its id and the toolkit's own window object.</summary>
public sealed record ReviewWindow(Guid Id, object Native);
