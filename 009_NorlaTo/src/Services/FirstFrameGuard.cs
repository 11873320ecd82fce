namespace NorlaTo.Services;

/// <summary>
/// What the app should do about a window it has shown but that has not been drawn yet: keep
/// waiting until the deadline, then replace the window, and give up when the instance that
/// waited already is a replacement.
/// </summary>
public static class FirstFrameGuard
{
    /// <summary>
    /// How long to let the first frame come through before replacing the window.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromMilliseconds(2500);

    /// <summary>How often to look while waiting. Coarse enough to cost nothing, fine enough to replace promptly.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The verdict about a window that was presented but may not have drawn a frame yet.
    /// </summary>
    /// <param name="sincePresented">How long ago it was last shown.</param>
    /// <param name="aFrameRan">Whether the window has been drawn.</param>
    /// <param name="isReplacement">Whether the instance that waited already replaced another one; if so there is no one left to replace.</param>
    public static FirstFrameVerdict Judge(TimeSpan sincePresented, bool aFrameRan, bool isReplacement)
    {
        // A frame that ran settles it whatever the time, so a slow window that did draw is never
        // replaced.
        if (aFrameRan) return FirstFrameVerdict.Drew;
        if (sincePresented < Deadline) return FirstFrameVerdict.Waiting;
        // Past the deadline, a replacement gives up rather than replacing again, so the app
        // replaces at most once.
        return isReplacement ? FirstFrameVerdict.GiveUp : FirstFrameVerdict.Replace;
    }

    /// <summary>
    /// Whether a presentation may be repeated: the window drew, or its deadline has not passed yet.
    /// </summary>
    public static bool CanPresentAgain(bool drew, TimeSpan sincePresented)
        => drew || sincePresented < Deadline;
}
