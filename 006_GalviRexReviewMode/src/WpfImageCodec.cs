using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// The WPF frontends' <see cref="IReviewImageCodec"/>, built on WPF's own imaging.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WpfImageCodec : IReviewImageCodec
{
    /// <summary>The shared codec — stateless, one instance serves every host.</summary>
    public static WpfImageCodec Shared { get; } = new();

    public byte[] EncodePng(ReviewImage image) => Encode(new PngBitmapEncoder(), image);

    public byte[] EncodeJpeg(ReviewImage image, double quality) =>
        Encode(new JpegBitmapEncoder { QualityLevel = Math.Clamp((int)Math.Round(quality * 100), 1, 100) }, image);

    public ReviewImage Scale(ReviewImage image, double factor)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The result is kept at least 1 pixel each way, so a tiny image never scales to nothing.
        var sx = Math.Max(1, (int)(image.Width * factor)) / (double)image.Width;
        var sy = Math.Max(1, (int)(image.Height * factor)) / (double)image.Height;
        return FromBitmapSource(new TransformedBitmap(ToBitmapSource(image), new ScaleTransform(sx, sy)));
    }

    private static byte[] Encode(BitmapEncoder encoder, ReviewImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        encoder.Frames.Add(BitmapFrame.Create(ToBitmapSource(image)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The image as a frozen straight-alpha BGRA bitmap.</summary>
    public static BitmapSource ToBitmapSource(ReviewImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, image.Pixels, image.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The bitmap as tightly packed BGRA rows with straight alpha.</summary>
    public static ReviewImage FromBitmapSource(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Premultiplied or other formats are converted, which also brings alpha back to straight.
        var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return new ReviewImage(bgra.PixelWidth, bgra.PixelHeight, pixels);
    }
}
