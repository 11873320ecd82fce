namespace TalviDex.Onboarding;

/// <summary>
/// Chooses the pixel size of the work area a first-run window centers over.
///
/// <para>Kept pure on every input: a failing or non-positive <paramref name="windowMonitor"/>
/// probe falls through to <paramref name="firstMonitor"/>, then to <paramref name="windowSize"/>,
/// then to <c>(0.0, 0.0)</c>.</para>
/// </summary>
public static class WorkAreaChoice
{
    /// <summary>
    /// <paramref name="windowMonitor"/> goes first, then <paramref name="firstMonitor"/>; the first
    /// one that reports a positive size wins.
    /// </summary>
    public static (double Width, double Height) Choose(
        Func<(int Width, int Height)?> windowMonitor,
        Func<(int Width, int Height)?> firstMonitor,
        Func<(int Width, int Height)> windowSize)
    {
        // Monitor probes are tried in this order; a null, zero or negative size, or a throw, moves
        // on to the next.
        foreach (var probe in new Func<(int Width, int Height)?>[] { windowMonitor, firstMonitor })
        {
            try
            {
                // Both sides must be positive: a monitor reporting 1920x0 is skipped, not used.
                if (probe() is { Width: > 0, Height: > 0 } monitor)
                    return (monitor.Width, monitor.Height);
            }
            catch
            {
                // The next probe (or the window-size fallback) gets a turn.
            }
        }

        // The window size is used as given, even when zero or negative; only a throw drops to
        // (0.0, 0.0).
        try
        {
            var size = windowSize();
            return (size.Width, size.Height);
        }
        catch
        {
            return (0.0, 0.0);
        }
    }
}
