namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// How grabbing a shortcut on the X server went: the outcome, and an optional
/// diagnostic detail.
/// </summary>
internal readonly record struct X11GrabResult(X11GrabOutcome Outcome, string? Detail = null)
{
}
