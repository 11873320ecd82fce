namespace Markdly.Services;

/// <summary>
/// A window that keeps its dark palette whatever the app mode: <see cref="AppTheme"/> leaves its
/// caption alone when the mode changes.
/// </summary>
public interface IPinnedDarkWindow
{
}
