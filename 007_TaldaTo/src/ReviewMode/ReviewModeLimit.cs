namespace TaldaTo.ReviewMode;

/// <summary>The cloud's own limits, held here so every entry point says the same thing without each re-reading the
/// annotations off the record. They are soft on this side: a wrong number here costs a reviewer one sentence, so this
/// file needs to be kept in step and is not the actual bound.</summary>
public sealed record ReviewModeLimit(
    ReviewModeLimitKind Kind,
    string? Name = null)
{
    /// <summary>The text of a review.</summary>
    public const int MaxBodyCharacters = 20_000;

    /// <summary>
    /// Counted in characters, the same unit as the body limit.
    /// </summary>
    public const int MaxTitleCharacters = 200;

    /// <summary>How many screenshots come up with a review.</summary>
    public const int MaxAttachments = 6;

    /// <summary>Whole megabytes, because 8 MiB is awkward to read out.</summary>
    public const int MaxAttachmentBytes = 8_388_608;

    /// <summary>Something worth circling, not every corner of the window.</summary>
    public const int MaxPins = 20;

    /// <summary>
    /// Measured in bytes, not characters, so non-ASCII text reaches this limit sooner.
    /// </summary>
    public const int MaxContextBytes = 16_384;

    /// <summary>
    /// There is no ReviewModeLimit kind for this one in this file.
    /// </summary>
    public const int MaxPastedImages = 5;

    /// <summary>
    /// The limits without a file name are shared single instances. Being records, they still
    /// compare by value against new ones.
    /// </summary>
    public static ReviewModeLimit EmptyBody { get; } = new(ReviewModeLimitKind.EmptyBody);

    public static ReviewModeLimit BodyTooLong { get; } = new(ReviewModeLimitKind.BodyTooLong);

    public static ReviewModeLimit TitleTooLong { get; } = new(ReviewModeLimitKind.TitleTooLong);

    public static ReviewModeLimit TooManyAttachments { get; } = new(ReviewModeLimitKind.TooManyAttachments);

    /// <summary><paramref name="name" />: The file that came back.</summary>
    public static ReviewModeLimit AttachmentTooLarge(string name)
        => new(ReviewModeLimitKind.AttachmentTooLarge, name);

    public static ReviewModeLimit TooManyPins { get; } = new(ReviewModeLimitKind.TooManyPins);

    public static ReviewModeLimit ContextTooLarge { get; } = new(ReviewModeLimitKind.ContextTooLarge);

    /// <summary>The sentence the reviewer reads. These are worded as limits rather than as demands, so a review is
    /// never talked about as if it has gone wrong.</summary>
    public string Message
        => Kind switch
        {
            ReviewModeLimitKind.EmptyBody => "Write what you saw first.",
            ReviewModeLimitKind.BodyTooLong => "That's more than 20,000 characters. Shorten it to send.",
            ReviewModeLimitKind.TitleTooLong => "The title is more than 200 characters.",
            ReviewModeLimitKind.TooManyAttachments => "A review takes up to 6 pictures.",
            ReviewModeLimitKind.AttachmentTooLarge => $"{Name} is more than 8 MB.",
            ReviewModeLimitKind.TooManyPins => "A review takes up to 20 pins.",
            ReviewModeLimitKind.ContextTooLarge => "The review's details are too large to send.",
            _ => "",
        };
}
