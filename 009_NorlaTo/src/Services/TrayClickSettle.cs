namespace NorlaTo.Services;

/// <summary>
/// Whether a tray click should keep waiting for a held pointer button to be released, up to a
/// limit.
/// </summary>
public static class TrayClickSettle
{
    /// <summary>The longest a click waits for its button to come up.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(1);

    /// <summary>How often to look while waiting.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(40);

    /// <summary>
    /// Stops waiting once the button is up or the limit is reached; at 40 ms a poll, a full wait is
    /// 25 looks.
    /// </summary>
    public static bool ShouldWait(bool aButtonIsHeld, TimeSpan waited)
        => aButtonIsHeld && waited < MaxWait;
}
