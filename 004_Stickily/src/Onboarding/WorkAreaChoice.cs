namespace Stickily.Onboarding;

/// <summary>
/// Which size a window's open-size cap is computed against, against providers that
/// can refuse or throw at every step.
/// </summary>
/// <remarks>
/// The window's monitor is asked first, then the first monitor; the first that answers
/// with a positive size is trusted. Only when neither answers is the window's own size
/// used, and zeros when that fails too.
/// </remarks>
public static class WorkAreaChoice
{
    /// <summary>The first measurement that answers, or zeros when nothing could be measured.</summary>
    public static (double Width, double Height) Choose(
        Func<(int Width, int Height)?> windowMonitor,
        Func<(int Width, int Height)?> firstMonitor,
        Func<(int Width, int Height)> windowSize)
    {
        // Order matters: the window's monitor wins over the first monitor when both answer.
        foreach (var candidate in new[] { windowMonitor, firstMonitor })
        {
            try
            {
                // A size with either side zero or negative is skipped like no answer.
                if (candidate() is { Width: > 0, Height: > 0 } size)
                    return (size.Width, size.Height);
            }
            catch
            {
                // A provider that cannot be asked is no different from one that has no
                // answer, and the next candidate may still have one.
            }
        }

        try
        {
            // The window size is returned as is, without the positive check the monitors get.
            var (width, height) = windowSize();
            return (width, height);
        }
        catch
        {
            // Nothing answered. Callers treat zeros as "leave the window alone".
            return (0, 0);
        }
    }
}
