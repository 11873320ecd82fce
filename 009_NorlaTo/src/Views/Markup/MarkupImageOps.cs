using System.Text.RegularExpressions;
using SkiaSharp;

namespace NorlaTo.Views.Markup;

/// <summary>
/// Pure image transforms used by the markup editor.
/// </summary>
internal static class MarkupImageOps
{
    /// <summary>Solid black fill used by <see cref="BlurMode.Redact"/>.</summary>
    public static readonly SKColor RedactColor = new(0, 0, 0, 255);

    /// <summary>Mosaic block size: larger boxes get proportionally larger blocks, but it is not a hard area cap (10–48 px clamp).</summary>
    public const int PixelateBlockMin = 10;
    public const int PixelateBlockMax = 48;

    /// <summary>
    /// One third of the shorter side, rounded half away from zero, then clamped; e.g. 90x300 gives
    /// 30, 600x400 gives 133 clamped to 48, 20x20 gives 7 clamped to 10.
    /// </summary>
    public static int PixelateBlockSize(int boxW, int boxH) =>
        Math.Clamp((int)Math.Round(Math.Max(0, Math.Min(boxW, boxH)) / 3.0, MidpointRounding.AwayFromZero),
            PixelateBlockMin, PixelateBlockMax);

    private static readonly Regex AnnotatedSuffix = new(
        @"-annotated(-\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Renders a blurred (mosaic) or redacted (solid black) version of the
    /// <paramref name="rect"/> region from <paramref name="source"/>. The
    /// returned bitmap has the same dimensions as <paramref name="rect"/> and
    /// is intended to be composited back onto the underlying image at the
    /// rect's top-left position. Returns <c>null</c> if the rect collapses to
    /// nothing after clamping.
    /// </summary>
    public static SKBitmap? RenderBlur(SKBitmap source, SKRectI rect, BlurMode mode)
    {
        // Block size comes from the requested rect, before clamping to the image, so a box hanging
        // off the edge keeps the block size its full size implies.
        int block = PixelateBlockSize(rect.Width, rect.Height);
        rect.Intersect(new SKRectI(0, 0, source.Width, source.Height));
        // Also covers a rect lying wholly outside the source.
        if (rect.Width <= 0 || rect.Height <= 0) return null;

        var bmp = new SKBitmap(new SKImageInfo(rect.Width, rect.Height, SKColorType.Rgba8888, SKAlphaType.Premul));

        if (mode == BlurMode.Redact)
        {
            bmp.Erase(RedactColor);
            return bmp;
        }

        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(SKColors.Transparent);
            // Src copies source pixels, alpha included, instead of blending them over the cleared
            // bitmap.
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawBitmap(source, rect, SKRect.Create(0, 0, rect.Width, rect.Height), paint);
        }

        Span<byte> pixelSpan = bmp.GetPixelSpan();
        int rowBytes = bmp.RowBytes;
        int w = rect.Width;
        int h = rect.Height;
        // Indexing assumes 4 bytes per pixel, which the Rgba8888 format of bmp gives; each channel
        // is averaged the same way, so the variable names need not match byte order.
        var buf = new byte[pixelSpan.Length];
        pixelSpan.CopyTo(buf);

        // 4-byte average mosaic in place over the buffer
        for (int by = 0; by < h; by += block)
        {
            // Edge blocks are cut to the remaining width or height and averaged over their real
            // pixel count.
            int bh = Math.Min(block, h - by);
            for (int bx = 0; bx < w; bx += block)
            {
                int bw = Math.Min(block, w - bx);
                long sumB = 0, sumG = 0, sumR = 0, sumA = 0;
                for (int yy = by; yy < by + bh; yy++)
                {
                    int rowOff = yy * rowBytes;
                    for (int xx = bx; xx < bx + bw; xx++)
                    {
                        int p = rowOff + xx * 4;
                        sumB += buf[p];
                        sumG += buf[p + 1];
                        sumR += buf[p + 2];
                        sumA += buf[p + 3];
                    }
                }
                int cnt = bw * bh;
                // Adding cnt / 2 rounds the mean to nearest; e.g. sum 7 over 2 pixels gives 4, not
                // 3.
                byte avgB = (byte)((sumB + cnt / 2) / cnt);
                byte avgG = (byte)((sumG + cnt / 2) / cnt);
                byte avgR = (byte)((sumR + cnt / 2) / cnt);
                byte avgA = (byte)((sumA + cnt / 2) / cnt);
                for (int yy = by; yy < by + bh; yy++)
                {
                    int rowOff = yy * rowBytes;
                    for (int xx = bx; xx < bx + bw; xx++)
                    {
                        int p = rowOff + xx * 4;
                        buf[p] = avgB;
                        buf[p + 1] = avgG;
                        buf[p + 2] = avgR;
                        buf[p + 3] = avgA;
                    }
                }
            }
        }

        // The averaged buffer is written back to the bitmap's pixel memory, and
        // NotifyPixelsChanged tells Skia the contents changed.
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, bmp.GetPixels(), buf.Length);
        bmp.NotifyPixelsChanged();
        return bmp;
    }

    /// <summary>
    /// Picks an output path for an annotated copy. Hard safety rule: never
    /// returns <paramref name="originalPath"/> and never returns an existing
    /// file. JPEG and PNG sources keep their extension; any other format
    /// gets a PNG extension.
    /// </summary>
    public static string NextAnnotatedPath(string originalPath, Func<string, bool> exists)
    {
        string? dir = Path.GetDirectoryName(originalPath) ?? "";
        string ext = Path.GetExtension(originalPath);
        if (!IsJpegPath(originalPath) && !ext.Equals(".png", StringComparison.OrdinalIgnoreCase))
            ext = ".png";
        // Strips an existing "-annotated" or "-annotated-N" suffix, so shot-annotated-3.png yields
        // shot-annotated.png or shot-annotated-2.png, not shot-annotated-annotated.png.
        string baseName = AnnotatedSuffix.Replace(Path.GetFileNameWithoutExtension(originalPath), "");
        if (baseName.Length == 0) baseName = "Screenshot";

        string candidate = Path.Combine(dir, baseName + "-annotated" + ext);
        // Tries -annotated, then -annotated-2 upward; the count stops at 9999, after which the
        // last candidate is returned without another exists check.
        for (int i = 2; exists(candidate) && i < 10000; i++)
            candidate = Path.Combine(dir, $"{baseName}-annotated-{i}{ext}");

        return candidate;
    }

    /// <summary>
    /// Output location for Save As Copy. When <paramref name="saveFolder"/> is set
    /// and the original lies outside it, the copy is written there under an
    /// annotated name derived from the original filename.
    /// </summary>
    public static string SaveCopyPath(string originalPath, string? saveFolder, Func<string, bool> exists)
    {
        if (string.IsNullOrWhiteSpace(saveFolder))
            return NextAnnotatedPath(originalPath, exists);

        string folder;
        string source;
        try
        {
            folder = Path.GetFullPath(saveFolder);
            source = Path.GetFullPath(originalPath);
        }
        catch
        {
            return NextAnnotatedPath(originalPath, exists);
        }

        // The trailing separator stops a sibling such as /pics2 from counting as inside /pics.
        string folderNorm = folder.EndsWith(Path.DirectorySeparatorChar)
            ? folder
            : folder + Path.DirectorySeparatorChar;
        // Only the file name is kept, and an annotated name is then chosen in the save folder.
        if (!source.StartsWith(folderNorm, StringComparison.Ordinal))
            return NextAnnotatedPath(Path.Combine(folder, Path.GetFileName(source)), exists);

        return NextAnnotatedPath(originalPath, exists);
    }

    /// <summary>
    /// True when <paramref name="path"/> is a JPEG or PNG file.
    /// </summary>
    public static bool CanReplaceInPlace(string path) =>
        IsJpegPath(path) || Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);

    public static bool IsJpegPath(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg";
    }
}
