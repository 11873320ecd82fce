using SkiaSharp;
using Gtk;
using NorlaTo.Utilities;

namespace NorlaTo.Views;

/// <summary>
/// The "link" glyph, drawn in the requested accent colour.
/// </summary>
internal static class LinkIcon
{
    public static Widget Create(string hex, int size = 16)
    {
        var image = global::Gtk.Image.New();
        image.SetPixelSize(size);
        image.AccessibleRole = AccessibleRole.Presentation;

        try
        {
            // Rendered at twice the display size so the texture stays sharp when the scale factor
            // is 2; SetPixelSize keeps the on-screen size at the requested value.
            var bytes = Render(SKColor.Parse(hex), size * 2); // 2x, crisp on HiDPI
            image.SetFromPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes)));
        }
        catch (Exception ex)
        {
            // A missing icon is cosmetic; never let a render fault break the caller.
            Log.Warn($"Link icon failed: {ex.GetType().Name}", "library");
        }

        return image;
    }

    /// <summary>
    /// Two stroked rounded rects on a 16x16 grid, tilted -45° about (8,8),
    /// encoded as PNG.
    /// </summary>
    internal static byte[] Render(SKColor color, int px)
    {
        using var surface = SKSurface.Create(new SKImageInfo(px, px, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        // Clear to transparent so only the strokes carry colour and the PNG has an alpha
        // background.
        canvas.Clear(SKColors.Transparent);

        // Scale to the 16-unit grid: at px 32 the factor is 2, so the 1.7 stroke becomes 3.4
        // pixels.
        canvas.Scale(px / 16f); // work in the icon's native 16px grid
        canvas.RotateDegrees(-45f, 8f, 8f);

        using var paint = new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.7f,
            StrokeCap = SKStrokeCap.Round,
        };

        const float join = 2.9f;
        // The two rects overlap between x 6.6 and 9.4, which forms the interlocked link once
        // rotated about the grid centre (8,8).
        canvas.DrawRoundRect(new SKRect(0.6f, 5.1f, 9.4f, 10.9f), join, join, paint);
        canvas.DrawRoundRect(new SKRect(6.6f, 5.1f, 15.4f, 10.9f), join, join, paint);

        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
