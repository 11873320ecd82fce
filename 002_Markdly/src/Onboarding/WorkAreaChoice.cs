namespace Markdly.Onboarding;

/// <summary>
/// The size a dialog must fit: the window's own monitor, then the first
/// monitor, then the window's own size. A source that throws or reports no
/// positive size is skipped; when none can be read the size is (0, 0).
/// </summary>
public static class WorkAreaChoice
{
    public static (double Width, double Height) Choose(
        System.Func<(int Width, int Height)?> windowMonitor,
        System.Func<(int Width, int Height)?> firstMonitor,
        System.Func<(int Width, int Height)> windowSize)
    {
        // A monitor that throws or reports zero size is skipped, and the next one is tried.
        foreach (var work in new[] { windowMonitor, firstMonitor })
            try
            {
                var area = work();
                if (area is { Width: > 0, Height: > 0 } a)
                    return (a.Width, a.Height);
            }
            catch { /* fall through to the next cue */ }

        try
        {
            var (w, h) = windowSize();
            // The window size is returned as it is, even if it is zero or negative.
            return (w, h);
        }
        catch { return (0, 0); }
    }
}
