namespace NorlaTo.Services.Updates;

/// <summary>
/// Outcomes of one interactive check, in the order Decide tests for them.
/// </summary>
internal enum UpdateCheckOutcome
{
    /// <summary>The feed offered a build that is not the one installed.</summary>
    FeedUpdate,
    /// <summary>An update downloaded earlier is waiting to be applied.</summary>
    DownloadedUpdate,
    /// <summary>Nothing newer, whether or not this run found it.</summary>
    UpToDate,
    /// <summary>Neither check could run; reporting up to date would lie.</summary>
    Unknown
}

/// <summary>
/// Carries the check's answer for the rest of the sequence: the button is
/// armed with it, and the click applies that same build.
/// </summary>
internal readonly record struct UpdateCheckDecision(UpdateCheckOutcome Outcome, string? Version)
{
    /// <summary>
    /// Pure, so the ordering can be tested without the UI. Order matters:
    /// a feed answer always beats one already on disk.
    /// </summary>
    public static UpdateCheckDecision Decide(
        string current, string? feedTarget, bool downloadedReadable, string? downloaded)
    {
        // A feed answer for the running base version means up to date, even if something else sits
        // downloaded.
        if (!string.IsNullOrWhiteSpace(feedTarget))
            return UpdateVersioning.SameBase(current, feedTarget!)
                ? new UpdateCheckDecision(UpdateCheckOutcome.UpToDate, null)
                : new UpdateCheckDecision(UpdateCheckOutcome.FeedUpdate, feedTarget);

        // With no feed answer and an unreadable downloaded state, the result stays unknown instead
        // of claiming up to date.
        if (!downloadedReadable)
            return new UpdateCheckDecision(UpdateCheckOutcome.Unknown, null);

        // A downloaded build of the running base version is not offered again.
        if (!string.IsNullOrWhiteSpace(downloaded) && !UpdateVersioning.SameBase(current, downloaded!))
            return new UpdateCheckDecision(UpdateCheckOutcome.DownloadedUpdate, downloaded);

        return new UpdateCheckDecision(UpdateCheckOutcome.UpToDate, null);
    }
}
