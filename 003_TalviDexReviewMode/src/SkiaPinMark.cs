/*
 * Draws numbered pin markers with Skia: Draw paints one red disc with a white ring and a centred
 * white number, and DrawOn applies it to each pin on a bitmap converted from a ReviewImage,
 * scaling coordinates and sizes alike, then converts back and forces every pixel opaque.
 */
using System.Collections.Generic;
using System.Globalization;
using TaldaTo.ReviewMode;
using SkiaSharp;

namespace TalviDex.ReviewMode;

/// <summary>
/// The numbered pin marker. It is drawn on the live overlay and burned into
/// saved shots.
/// </summary>
internal static class SkiaPinMark
{
    internal static readonly SKColor Fill = new SKColor(200, 36, 27);

    internal static void Draw(SKCanvas canvas, int number, float x, float y, float scale = 1f)
    {
        // Sizes grow with scale; at scale 2 the radius is 24, the ring stroke 4 and the font 24.
        float radius = 12f * scale;
        using var fillPaint = new SKPaint { Color = Fill, IsAntialias = true };
        using var ringPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f * scale };
        canvas.DrawCircle(x, y, radius, fillPaint);
        canvas.DrawCircle(x, y, radius, ringPaint);

        using var font = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 12f * scale);
        using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        string label = number.ToString(CultureInfo.InvariantCulture);
        float textWidth = font.MeasureText(label);
        font.GetFontMetrics(out SKFontMetrics metrics);
        // Ascent is negative, so this baseline centres the glyph box on y; with ascent -11 and
        // descent 3 the baseline lands at y + 4.
        canvas.DrawText(label, x - textWidth / 2, y - (metrics.Ascent + metrics.Descent) / 2, SKTextAlign.Left, font, textPaint);
    }

    /// <summary>Draws the pins, numbered from 1, onto a copy of the image.</summary>
    internal static ReviewImage DrawOn(ReviewImage image, IReadOnlyList<ReviewPin> pins, double scale)
    {
        // With no pins the same instance comes back unchanged, so the opacity pass is skipped too.
        if (pins.Count == 0) return image;
        using SKBitmap bitmap = SkiaImageCodec.ToBitmap(image);
        using (var canvas = new SKCanvas(bitmap))
        {
            for (int i = 0; i < pins.Count; i++)
                Draw(canvas, i + 1, (float)(pins[i].X * scale), (float)(pins[i].Y * scale), (float)scale);
            canvas.Flush();
        }
        ReviewImage result = SkiaImageCodec.FromBitmap(bitmap);
        // Every pixel of the result is made fully opaque.
        for (int i = 3; i < result.Pixels.Length; i += 4)
            result.Pixels[i] = 255;
        return result;
    }
}
