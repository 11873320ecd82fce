namespace TaldaTo.ReviewMode;

/// <summary>
/// Any ReviewKind not matched below, including Bug and undefined values, maps to bug on the wire
/// and in the label.
/// </summary>
public static class ReviewKindExtensions
{
    /// <summary>The value the cloud stores, which is not the same words as the picker.</summary>
    public static string WireValue(this ReviewKind kind)
        => kind switch
        {
            ReviewKind.Improvement => "improvement",
            ReviewKind.Idea => "idea",
            _ => "bug",
        };

    /// <summary>
    /// The label each kind shows in the picker.
    /// </summary>
    public static string Label(this ReviewKind kind)
        => kind switch
        {
            ReviewKind.Improvement => "Improvement",
            ReviewKind.Idea => "Idea",
            _ => "Bug",
        };

    /// <summary>
    /// Every lane other than Submitted goes out as dev_queue.
    /// </summary>
    public static string WireValue(this ReviewLane lane)
        => lane == ReviewLane.Submitted ? "submitted" : "dev_queue";

    /// <summary>The words the sheet shows next to the Submitted checkbox.</summary>
    public static string Label(this ReviewLane lane)
        => lane == ReviewLane.Submitted ? "For triage" : "Dev queue";
}

/// <summary>A picture, brought to the right lane and the right size and kind for a review, but otherwise whatever the
/// reviewer brought. Filename is what they handed it in; the file on disk does not change its name.</summary>
public sealed record ReviewAttachment(
    string Filename,
    string MimeType,
    byte[] Data);

/// <summary>A mark on the shot. X and Y are the mark's own position as a fraction of the shot, measured to its middle,
/// on both axes, so that where it is lands the same on any screen. Everything the design said about the mark is
/// captured beside it, because an icon button is not a social card and nothing downstream can see the screen.</summary>
public sealed record ReviewPinPayload(
    int Number,
    double X,
    double Y,
    string Text,
    string? Label = null,
    string? Role = null,
    string? Value = null,
    string? Heading = null,
    bool? InDocument = null);
