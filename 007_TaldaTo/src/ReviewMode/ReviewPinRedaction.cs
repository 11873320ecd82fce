namespace TaldaTo.ReviewMode;

/// A region to cover in a pin screenshot. Boxes are in WINDOW coordinates,
/// and in points rather than pixels: the capture may be larger than the
/// window when the screen is HiDPI.
public abstract record ReviewRedaction;

/// A covered region as a window-coordinate rectangle.
public sealed record ReviewRectRedaction(double X, double Y, double Width, double Height) : ReviewRedaction;

/// Kept off toolkit types so the whole thing runs on any platform. A BGRA32
/// pixel buffer is the lowest common denominator.
public sealed class ReviewImage
{
	public int Width { get; }
	public int Height { get; }
	public byte[] Pixels { get; }

	public int Stride => Width * 4;

	public ReviewImage(int width, int height, byte[] pixels)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
		ArgumentNullException.ThrowIfNull(pixels);
		// The buffer must be exactly four bytes per pixel, with no row padding, which is why
		// Stride is simply Width * 4.
		if (pixels.Length != width * height * 4)
		{
			throw new ArgumentException("pixel buffer size does not match", nameof(pixels));
		}
		Width = width;
		Height = height;
		Pixels = pixels;
	}

	/// A one-colour image, for tests and for callers that need a placeholder.
	public static ReviewImage Solid(int width, int height, byte b, byte g, byte r, byte a = 255)
	{
		byte[] pixels = new byte[width * height * 4];
		for (int i = 0; i < pixels.Length; i += 4)
		{
			pixels[i] = b;
			pixels[i + 1] = g;
			pixels[i + 2] = r;
			pixels[i + 3] = a;
		}
		return new ReviewImage(width, height, pixels);
	}

	public (byte B, byte G, byte R, byte A) PixelAt(int x, int y)
	{
		// No bounds check: out-of-range x or y can read a neighbouring row or throw from the
		// array.
		int o = (y * Width + x) * 4;
		return (Pixels[o], Pixels[o + 1], Pixels[o + 2], Pixels[o + 3]);
	}

	/// Whether every pixel is the same colour, which a compositor that has
	/// not put the surface in its tree produces.
	public bool IsOneColour()
	{
		// A valid image has at least one pixel, so reading the first four bytes always succeeds.
		uint first = BitConverter.ToUInt32(Pixels, 0);
		for (int i = 4; i < Pixels.Length; i += 4)
		{
			if (BitConverter.ToUInt32(Pixels, i) != first)
			{
				return false;
			}
		}
		return true;
	}

	/// Clipped on both sides, so a rectangle off-screen produces nothing.
	/// Returns null when nothing would remain.
	public ReviewImage? Cropped(int x, int y, int width, int height)
	{
		// Each edge is clamped to the image, so a rectangle partly outside keeps only its overlap.
		int left = Math.Clamp(x, 0, Width);
		int top = Math.Clamp(y, 0, Height);
		int right = Math.Clamp(x + width, 0, Width);
		int bottom = Math.Clamp(y + height, 0, Height);
		if (right <= left || bottom <= top)
		{
			return null;
		}
		int w = right - left;
		int h = bottom - top;
		byte[] pixels = new byte[w * h * 4];
		for (int row = 0; row < h; row++)
		{
			// Each row is copied from its own source offset because the source is wider than the
			// crop.
			Buffer.BlockCopy(Pixels, ((top + row) * Width + left) * 4, pixels, row * w * 4, w * 4);
		}
		return new ReviewImage(w, h, pixels);
	}
}

/// Size in points and the captured image decide pixels per point, so a
/// consumer on a scaled screen would otherwise cover with the wrong factor.
public sealed record ReviewWindowSnapshot(ReviewImage Image, double WindowWidth, double WindowHeight)
{
	/// <summary>
	/// A zero or negative window width falls back to a scale of 1 rather than dividing by it.
	/// </summary>
	public double Scale => WindowWidth > 0 ? Image.Width / WindowWidth : 1;
}

/// Covering is applied to pixels, never to trees.
///
/// The capture may be LARGER than the window when it is on a HiDPI screen,
/// while the rectangles are in window points; the scale is taken as the
/// image width over the window width.
public static class ReviewRedactor
{
	// Grey: dark on a light theme, not unmistakable on a black one, and that
	// is a judgement rather than a constraint. Grey still says something was
	// there.
	public static (byte R, byte G, byte B) Fill { get; } = (115, 115, 120);

	/// Every rectangle that would cover anything, applied as a new image;
	/// rectangles that clip to nothing are ignored rather than reported.
	public static ReviewImage? Cover(ReviewImage image, IReadOnlyList<ReviewRectRedaction> rects, double windowWidth, double windowHeight)
	{
		ArgumentNullException.ThrowIfNull(image);
		ArgumentNullException.ThrowIfNull(rects);
		// Rectangles are made non-negative in size before clipping, so a box given from its far
		// corner still covers the same area.
		var clipped = rects.Select(Standardized).Select(r => Clip(r, windowWidth, windowHeight)).Where(r => r is not null).Select(r => r!).ToList();
		if (clipped.Count == 0)
		{
			// With nothing to cover, the same image instance is returned, not a copy.
			return image;
		}
		// This check comes after the empty test, so a bad window width fails only when something
		// would have been covered.
		if (windowWidth <= 0)
		{
			return null;
		}
		// Example: a 2000-pixel capture of a 1000-point window gives a scale of 2, and a box at X
		// 10.3, width 5 covers pixels 20 to 31.
		double scale = image.Width / windowWidth;
		// The input is left untouched; covering works on a copy.
		byte[] pixels = (byte[])image.Pixels.Clone();
		(byte r, byte g, byte b) = Fill;
		foreach (ReviewRectRedaction rect in clipped)
		{
			// Left and top edges round down and right and bottom edges round up, so a fractional
			// box is covered whole rather than leaving slivers.
			int left = Math.Clamp((int)Math.Floor(rect.X * scale), 0, image.Width);
			int top = Math.Clamp((int)Math.Floor(rect.Y * scale), 0, image.Height);
			int right = Math.Clamp((int)Math.Ceiling((rect.X + rect.Width) * scale), 0, image.Width);
			int bottom = Math.Clamp((int)Math.Ceiling((rect.Y + rect.Height) * scale), 0, image.Height);
			for (int y = top; y < bottom; y++)
			{
				for (int x = left; x < right; x++)
				{
					int o = (y * image.Width + x) * 4;
					pixels[o] = b;
					pixels[o + 1] = g;
					pixels[o + 2] = r;
					// Covered pixels are forced opaque so nothing underneath shows through.
					pixels[o + 3] = 255;
				}
			}
		}
		return new ReviewImage(image.Width, image.Height, pixels);
	}

	private static ReviewRectRedaction Standardized(ReviewRectRedaction r)
	{
		double x = r.Width < 0 ? r.X + r.Width : r.X;
		double y = r.Height < 0 ? r.Y + r.Height : r.Y;
		return new ReviewRectRedaction(x, y, Math.Abs(r.Width), Math.Abs(r.Height));
	}

	private static ReviewRectRedaction? Clip(ReviewRectRedaction r, double width, double height)
	{
		// NaN or infinite coordinates are dropped here, before any pixel arithmetic.
		if (!double.IsFinite(r.X) || !double.IsFinite(r.Y) || !double.IsFinite(r.Width) || !double.IsFinite(r.Height))
		{
			return null;
		}
		double x = Math.Max(0, r.X);
		double y = Math.Max(0, r.Y);
		double x2 = Math.Min(width, r.X + r.Width);
		double y2 = Math.Min(height, r.Y + r.Height);
		// Written as negations so a NaN result, such as from a NaN window size, also counts as
		// empty.
		if (!(x2 > x) || !(y2 > y))
		{
			return null;
		}
		return new ReviewRectRedaction(x, y, x2 - x, y2 - y);
	}
}
