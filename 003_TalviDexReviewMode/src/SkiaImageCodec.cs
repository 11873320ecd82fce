/*
 * Converts between ReviewImage's BGRA byte rows and SkiaSharp bitmaps so screenshots can be
 * encoded as PNG or JPEG and resized. Encoding and scaling all start from ToBitmap's
 * unpremultiplied BGRA bitmap. Scale and FromBitmap return tightly packed straight-alpha rows,
 * using the capture code's unpremultiply step when pixels are premultiplied.
 */
using TaldaTo.ReviewMode;

using SkiaSharp;

namespace TalviDex.ReviewMode;

/// <summary>
/// The GTK frontends' <see cref="IReviewImageCodec"/>, built on SkiaSharp.
/// </summary>
public sealed class SkiaImageCodec : IReviewImageCodec
{
	/// <summary>The shared codec — stateless, one instance serves every controller.</summary>
	public static SkiaImageCodec Shared { get; } = new();

	public byte[] EncodePng(ReviewImage image) => Encode(image, SKEncodedImageFormat.Png, quality: 100)!;

	/// <summary>
	/// Quality is a fraction mapped to Skia's 1–100 scale: 0.85 rounds to 85, 0 clamps to 1, and
	/// 1.5 clamps to 100.
	/// </summary>
	public byte[]? EncodeJpeg(ReviewImage image, double quality) =>
		Encode(image, SKEncodedImageFormat.Jpeg, Math.Clamp((int)Math.Round(quality * 100), 1, 100));

	public ReviewImage? Scale(ReviewImage image, double factor)
	{
		ArgumentNullException.ThrowIfNull(image);
		using var source = ToBitmap(image);
		// Truncation with a floor of 1 keeps sizes valid: width 5 at factor 0.1 gives 0, which is
		// raised to 1.
		var width = Math.Max(1, (int)(image.Width * factor));
		var height = Math.Max(1, (int)(image.Height * factor));
		using var scaled = source.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKCubicResampler.Mitchell));
		// A null result from Resize yields no image.
		return scaled is null ? null : FromBitmap(scaled);
	}

	private static byte[]? Encode(ReviewImage image, SKEncodedImageFormat format, int quality)
	{
		ArgumentNullException.ThrowIfNull(image);
		using var bitmap = ToBitmap(image);
		using var data = bitmap.Encode(format, quality);
		return data?.ToArray();
	}

	/// <summary>The image as an SkiaSharp bitmap, copied one row at a time.</summary>
	public static SKBitmap ToBitmap(ReviewImage image)
	{
		ArgumentNullException.ThrowIfNull(image);
		var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
		var destination = bitmap.GetPixelSpan();
		// Rows are copied one at a time because the bitmap's RowBytes may differ from the image's
		// Stride.
		for (var row = 0; row < image.Height; row++)
			image.Pixels.AsSpan(row * image.Stride, image.Stride).CopyTo(destination.Slice(row * bitmap.RowBytes, image.Stride));
		bitmap.NotifyPixelsChanged();
		return bitmap;
	}

	/// <summary>The bitmap as tightly packed BGRA8888 rows with straight alpha.</summary>
	public static ReviewImage FromBitmap(SKBitmap bitmap)
	{
		ArgumentNullException.ThrowIfNull(bitmap);
		// A bitmap already in unpremultiplied BGRA is read directly, and any other format is first
		// copied to BGRA8888.
		using var packed = bitmap.ColorType == SKColorType.Bgra8888 && bitmap.AlphaType == SKAlphaType.Unpremul ? null : bitmap.Copy(SKColorType.Bgra8888);
		var converted = packed ?? bitmap;
		var width = converted.Width;
		var height = converted.Height;
		var pixels = new byte[width * height * 4];
		var source = converted.GetPixelSpan();
		// Only width*4 bytes per row are copied, so any row padding is dropped.
		for (var row = 0; row < height; row++)
			source.Slice(row * converted.RowBytes, width * 4).CopyTo(pixels.AsSpan(row * width * 4, width * 4));
		// Premultiplied rows are brought back to straight alpha.
		if (converted.AlphaType == SKAlphaType.Premul) GtkWindowCapture.Unpremultiply(pixels);
		return new ReviewImage(width, height, pixels);
	}
}
