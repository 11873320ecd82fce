namespace NorlaTo.Services;

/// <summary>
/// The timing policy for the cloud library's background sync. Holds no state of its own beyond
/// the moments it is told about. A window coming to the front refreshes at most once every
/// <see cref="MinInterval"/>, a visit inside that window is remembered rather than repeated, and
/// while the cloud is on screen and the window is active a sync runs every <see cref="PollInterval"/>.
/// </summary>
public sealed class LibraryRefreshClock
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// MinValue makes the first activation always due, since any real time minus MinValue exceeds
    /// MinInterval.
    /// </summary>
    private DateTime _lastLoadUtc = DateTime.MinValue;
    private bool _deferred;

    /// <summary>
    /// Records a load that has just finished, from whatever caused it. Any deferred visit is
    /// considered covered, since the most recent sync already reflects it.
    /// </summary>
    public void MarkLoaded(DateTime nowUtc)
    {
        _lastLoadUtc = nowUtc;
        _deferred = false;
    }

    /// <summary>
    /// True when enough time has passed since the last load that a load should run now.
    /// Otherwise remembers that a visit happened and reports false.
    /// </summary>
    public bool OnActivated(DateTime nowUtc)
    {
        // Activation never records a load itself; the caller must call MarkLoaded once its load
        // finishes, or every later activation stays due.
        if (nowUtc - _lastLoadUtc >= MinInterval)
        {
            return true;
        }

        // A second early visit sets the same flag again, so several early visits still produce at
        // most one deferred load.
        _deferred = true;
        return false;
    }

    /// <summary>
    /// True once when a deferred visit comes due inside an active window, otherwise while the
    /// cloud is on screen and the window is active and there has been no load for
    /// <see cref="PollInterval"/>, otherwise false.
    /// </summary>
    public bool Tick(DateTime nowUtc, bool windowActive, bool cloudShowing)
    {
        var elapsed = nowUtc - _lastLoadUtc;
        // The deferred visit is consumed once it comes due even if the window is inactive, so a
        // visit followed by leaving the window does not fire later on return.
        if (_deferred && elapsed >= MinInterval)
        {
            _deferred = false;
            if (windowActive)
            {
                return true;
            }
        }

        // Polling needs both an active window and the cloud on screen; with a load at 0s, ticks
        // return true from 60s on until MarkLoaded resets the clock.
        return windowActive && cloudShowing && elapsed >= PollInterval;
    }
}
