namespace TaldaTo.ReviewMode;

/// <summary>
/// What one encoding of an image is, and what to try next when that encoding is too large.
/// </summary>
/// <remarks>Static, and stateless: every call is decided by its arguments alone. Nothing here decodes or
/// resizes on its own — <see cref="IReviewImageCodec"/> does, so this is testable without an image library
/// and works on any platform.</remarks>
public static class ReviewImageEncoder
{
    /// <summary>The JPEG quality tried when the PNG is too large.</summary>
    public const double JpegQuality = 0.82;

    /// <summary>How much smaller, on each side, the picture is made for the next round.</summary>
    public const double ScaleStep = 0.7;

    /// <summary>How many rounds are tried at all; after the last one the picture is given up on.</summary>
    public const int Rounds = 4;

    /// <summary>
    /// The first of PNG, then JPEG, at the current size and then at successively smaller sizes, that fits
    /// <paramref name="limit"/>, or <c>null</c> when not even <c>Rounds</c> rounds get there.
    /// </summary>
    /// <remarks>Every round is one PNG and then one JPEG, so a picture that is small as a JPEG is sent as one
    /// rather than only once it has also been made smaller; when neither fits, the picture is scaled down by
    /// <see cref="ScaleStep"/> for the next round.</remarks>
    public static (byte[] Data, string MimeType)? Encode(ReviewImage image, IReviewImageCodec codec, int limit = ReviewModeLimit.MaxAttachmentBytes)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(codec);

        var current = image;
        // With ScaleStep 0.7 and 4 rounds, the last round is at 0.7³ ≈ 0.34 of each side, about
        // 12% of the original area.
        for (var round = 0; round < Rounds; round++)
        {
            // A null encoding from the codec is treated as too large, so the JPEG and then a
            // smaller size are still tried.
            if (codec.EncodePng(current) is { } png && png.Length <= limit)
            {
                return (png, "image/png");
            }

            if (codec.EncodeJpeg(current, JpegQuality) is { } jpeg && jpeg.Length <= limit)
            {
                return (jpeg, "image/jpeg");
            }

            // No rescale after the final round's failure would be needed, but the codec is still
            // asked; a null from it ends the attempt early.
            if (codec.Scale(current, ScaleStep) is not { } smaller)
            {
                return null;
            }

            current = smaller;
        }

        return null;
    }

    /// <summary>The picture as it is sent to the server — <paramref name="name"/> plus an extension and the MIME type
    /// the bytes actually are, since PNG and JPEG decide between them — or <c>null</c> when it cannot be encoded at all.</summary>
    public static ReviewAttachment? Attachment(ReviewImage image, string name, IReviewImageCodec codec)
    {
        if (Encode(image, codec) is not { } encoded)
        {
            return null;
        }

        var (data, mimeType) = encoded;
        // Anything other than image/jpeg is named png, matching the only two types Encode returns.
        var extension = mimeType == "image/jpeg" ? "jpg" : "png";
        return new(name + "." + extension, mimeType, data);
    }
}
