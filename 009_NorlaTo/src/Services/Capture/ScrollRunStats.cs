namespace NorlaTo.Services.Capture;

/// <summary>
/// What a scroll-capture run did — surfaced in the post-stitch result so the user sees why the image is
/// the length it is ("17 frames kept, 5 overlaps matched, 5 skipped duplicates").
/// </summary>
public sealed record ScrollRunStats(
    int KeptFrames,       // frames stored for stitching (moved past the threshold)
    int StitchedPairs,    // overlaps the detector matched
    int SkippedFrames,    // wheel frames dropped — no scroll, or matched a stored frame (also covers auto-paused wheels)
    bool AutoStopped,     // the safety auto-stop was the ending condition (vs. Escape or nothing usable)
    long DurationMs,      // wall-clock time of the run
    int PixelHeight,      // height of the stitched result
    bool StitchFailed);   // the frames couldn't be stitched (mismatched sizes/formats)
