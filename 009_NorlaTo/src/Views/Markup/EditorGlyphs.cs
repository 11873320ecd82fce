/*
 * Renders a fixed set of toolbar glyphs as vector drawings and wraps them in GTK image widgets.
 * Create parses the color and asks Render for a PNG at twice the display size, then loads the
 * bytes into a Gdk texture. Render prepares a transparent square surface scaled so that every
 * glyph is drawn in 20-unit coordinates, and Draw chooses the shapes for each glyph. Nothing is
 * cached, so each Create call renders and encodes a new PNG.
 */
using System;
using Gtk;
using SkiaSharp;

namespace NorlaTo.Views.Markup;

/// <summary>
/// The editor toolbar's glyph set, drawn with SkiaSharp on a 20x20 viewport and
/// handed to GTK as PNG textures. <see cref="EditorGlyphs.Create"/> returns a
/// Gtk.Image with the presentation role, so assistive technology skips it.
/// </summary>
internal static class EditorGlyphs
{
    public const string Ink = "#F6F7FA";   // the toolbar's light-on-dark chrome

    /// <summary>
    /// Returns an image whose logical size is size while its texture is rendered at size * 2
    /// pixels, so the texture holds twice the pixels that are shown. For example, the default 18
    /// gives a 36x36 PNG drawn at a scale of 1.8. Any failure in parsing hex, rendering or loading
    /// the texture is logged by exception type only, and the image is still returned, sized but
    /// empty.
    /// </summary>
    public static global::Gtk.Image Create(EditorGlyph glyph, int size = 18, string hex = Ink)
    {
        var image = global::Gtk.Image.New();
        image.SetPixelSize(size);
        image.AccessibleRole = AccessibleRole.Presentation;
        try
        {
            var bytes = Render(glyph, SKColor.Parse(hex), size * 2);
            image.SetFromPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes)));
        }
        catch (Exception ex)
        {
            NorlaTo.Utilities.Log.Warn($"Editor glyph failed: {ex.GetType().Name}", "markup");
        }
        return image;
    }

    /// <summary>
    /// Produces PNG bytes for one glyph on a px by px transparent canvas. The canvas is scaled by
    /// px / 20 before drawing, so Draw's coordinates always span 0 to 20 whatever px is. At px 36,
    /// a 1.5-unit stroke becomes 2.7 pixels wide.
    /// </summary>
    internal static byte[] Render(EditorGlyph glyph, SKColor color, int px)
    {
        using var surface = SKSurface.Create(new SKImageInfo(px, px, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        // Clearing to transparent leaves everything outside the drawn shapes see-through, so the
        // glyph sits on whatever background the toolbar has.
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(px / 20f);
        Draw(canvas, glyph, color);
        using var snapshot = surface.Snapshot();
        using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Draws one glyph in 20x20 unit space. Every case strokes with the round-capped 1.5-unit paint
    /// or the fill, unless it builds its own paint. A glyph value with no case draws nothing and
    /// yields a fully transparent PNG.
    /// </summary>
    private static void Draw(SKCanvas c, EditorGlyph glyph, SKColor color)
    {
        using var stroke = new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using var fill = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };

        switch (glyph)
        {
            case EditorGlyph.Select:
            {
                using var path = new SKPath();
                // A closed seven-point outline of a pointer with its tip at the top left, (5.5,
                // 2.8).
                path.MoveTo(5.5f, 2.8f);
                path.LineTo(5.5f, 16.2f);
                path.LineTo(8.9f, 13f);
                path.LineTo(11.2f, 18f);
                path.LineTo(13.3f, 17f);
                path.LineTo(11f, 12.1f);
                path.LineTo(15.6f, 12.1f);
                path.Close();
                c.DrawPath(path, stroke);
                break;
            }
            case EditorGlyph.Pen:
            {
                // Save and Restore bracket the rotation so that it affects only the pen. The pen
                // is drawn upright and then turned 45 degrees about the viewport centre (10, 10)
                // into a diagonal.
                c.Save();
                c.RotateDegrees(45f, 10f, 10f);
                using var path = new SKPath();
                path.MoveTo(8f, 1.5f);
                path.LineTo(12f, 1.5f);
                path.LineTo(12f, 14f);
                path.LineTo(10f, 18.2f);
                path.LineTo(8f, 14f);
                path.Close();
                c.DrawPath(path, stroke);
                c.DrawLine(8f, 4.6f, 12f, 4.6f, stroke);
                c.DrawLine(8f, 14f, 12f, 14f, stroke);
                c.Restore();
                break;
            }
            case EditorGlyph.Highlight:
            {
                // The rotation pivots at (10, 9) and is undone before the underline is drawn, so
                // the baseline at y 18.4 stays horizontal beneath the tilted marker.
                c.Save();
                c.RotateDegrees(45f, 10f, 9f);
                c.DrawRoundRect(new SKRect(7.6f, 0.6f, 12.4f, 10.4f), 1.4f, 1.4f, stroke);
                using var path = new SKPath();
                path.MoveTo(7.6f, 10.4f);
                path.LineTo(8.6f, 13.2f);
                path.LineTo(11.4f, 13.2f);
                path.LineTo(12.4f, 10.4f);
                path.MoveTo(8.6f, 13.2f);
                path.LineTo(8.6f, 15.6f);
                path.LineTo(11.4f, 14.4f);
                path.LineTo(11.4f, 13.2f);
                c.DrawPath(path, stroke);
                c.Restore();
                c.DrawLine(3f, 18.4f, 17f, 18.4f, stroke);
                break;
            }
            case EditorGlyph.Eraser:
                // The eraser body and its dividing line are tilted -40 degrees about (10, 9). The
                // trailing line at y 17.8 is drawn after Restore, so it stays level.
                c.Save();
                c.RotateDegrees(-40f, 10f, 9f);
                c.DrawRoundRect(new SKRect(2.6f, 5.8f, 17.4f, 12.2f), 1.8f, 1.8f, stroke);
                c.DrawLine(8.4f, 5.8f, 8.4f, 12.2f, stroke);
                c.Restore();
                c.DrawLine(9.5f, 17.8f, 17.5f, 17.8f, stroke);
                break;
            case EditorGlyph.Arrow:
            {
                c.DrawLine(5f, 15f, 15f, 5f, stroke);
                using var path = new SKPath();
                path.MoveTo(7.8f, 5f);
                path.LineTo(15f, 5f);
                path.LineTo(15f, 12.2f);
                c.DrawPath(path, stroke);
                break;
            }
            case EditorGlyph.Rect:
                c.DrawRoundRect(new SKRect(2.8f, 5f, 17.2f, 15f), 1.8f, 1.8f, stroke);
                break;
            case EditorGlyph.Ellipse:
                c.DrawCircle(10f, 10f, 7.2f, stroke);
                break;
            case EditorGlyph.Text:
            {
                // A null family name asks for the default family at medium weight. If that lookup
                // returns null, the default typeface is used instead.
                using var typeface = SKTypeface.FromFamilyName(null, SKFontStyleWeight.Medium, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                    ?? SKTypeface.Default;
                using var font = new SKFont(typeface, 12.5f, 1f, 0f)
                {
                    Subpixel = true,
                    Edging = SKFontEdging.Antialias,
                };
                // The text is centred by hand: it is drawn left-aligned starting at 10 minus half
                // the measured width, so a width of 14 units starts it at x 3. The value 14.4 is
                // the baseline, not the top of the text.
                var width = font.MeasureText("Aa");
                c.DrawText("Aa", 10f - width / 2f, 14.4f, SKTextAlign.Left, font, fill);
                break;
            }
            case EditorGlyph.Blur:
            {
                // The frame uses a thinner 1.2-unit stroke with default caps. Each corner handle
                // below is a filled 3.8-unit square, reaching 1.9 units to each side of a frame
                // corner.
                using var thin = new SKPaint
                {
                    Color = color,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1.2f,
                };
                c.DrawRect(new SKRect(4f, 4f, 16f, 16f), thin);
                foreach (var (x, y) in new[] { (4f, 4f), (16f, 4f), (4f, 16f), (16f, 16f) })
                {
                    c.DrawRect(new SKRect(x - 1.9f, y - 1.9f, x + 1.9f, y + 1.9f), fill);
                }
                // A filled 5.6-unit square with slightly rounded corners marks the centre.
                c.DrawRoundRect(new SKRect(7.2f, 7.2f, 12.8f, 12.8f), 1f, 1f, fill);
                break;
            }
            case EditorGlyph.Crop:
            {
                using var path = new SKPath();
                // Two open L shapes overlap to form crossed crop corners: one runs down and right
                // from (6, 2), the other right and down from (2, 6). The second MoveTo starts a
                // new contour, so the two shapes are not joined.
                path.MoveTo(6f, 2f);
                path.LineTo(6f, 14f);
                path.LineTo(18f, 14f);
                path.MoveTo(2f, 6f);
                path.LineTo(14f, 6f);
                path.LineTo(14f, 18f);
                c.DrawPath(path, stroke);
                break;
            }
            case EditorGlyph.ExtractText:
            {
                using var path = new SKPath();
                // Four open corner brackets with 4-unit arms frame three text lines. The last line
                // ends at 11 instead of 13.5.
                path.MoveTo(2.5f, 6.5f);
                path.LineTo(2.5f, 2.5f);
                path.LineTo(6.5f, 2.5f);
                path.MoveTo(13.5f, 2.5f);
                path.LineTo(17.5f, 2.5f);
                path.LineTo(17.5f, 6.5f);
                path.MoveTo(17.5f, 13.5f);
                path.LineTo(17.5f, 17.5f);
                path.LineTo(13.5f, 17.5f);
                path.MoveTo(6.5f, 17.5f);
                path.LineTo(2.5f, 17.5f);
                path.LineTo(2.5f, 13.5f);
                c.DrawPath(path, stroke);
                c.DrawLine(6.5f, 7.2f, 13.5f, 7.2f, stroke);
                c.DrawLine(6.5f, 10f, 13.5f, 10f, stroke);
                c.DrawLine(6.5f, 12.8f, 11f, 12.8f, stroke);
                break;
            }
            case EditorGlyph.ZoomOut:
            case EditorGlyph.ZoomIn:
                // ZoomOut and ZoomIn share the lens, handle and horizontal bar; only ZoomIn adds
                // the vertical bar. The handle starts at 12.6, just outside the ring, whose
                // 45-degree point is at 8.5 + 5.6 / √2 ≈ 12.46.
                c.DrawCircle(8.5f, 8.5f, 5.6f, stroke);
                c.DrawLine(12.6f, 12.6f, 17f, 17f, stroke);
                c.DrawLine(6f, 8.5f, 11f, 8.5f, stroke);
                if (glyph == EditorGlyph.ZoomIn)
                {
                    c.DrawLine(8.5f, 6f, 8.5f, 11f, stroke);
                }
                break;
            case EditorGlyph.Fit:
            {
                // Two bounding lines at y 3 and y 17 enclose a flat rounded bar. Each arrow uses
                // MoveTo so that its shaft and two arms are separate strokes, and both arrows
                // point inward toward the bar.
                c.DrawLine(3f, 3f, 17f, 3f, stroke);
                c.DrawLine(3f, 17f, 17f, 17f, stroke);
                c.DrawRoundRect(new SKRect(4.5f, 8.6f, 15.5f, 11.4f), 1f, 1f, stroke);
                using var path = new SKPath();
                path.MoveTo(10f, 4.8f);
                path.LineTo(10f, 7.2f);
                path.MoveTo(8.4f, 5.8f);
                path.LineTo(10f, 7.2f);
                path.LineTo(11.6f, 5.8f);
                path.MoveTo(10f, 15.2f);
                path.LineTo(10f, 12.8f);
                path.MoveTo(8.4f, 14.2f);
                path.LineTo(10f, 12.8f);
                path.LineTo(11.6f, 14.2f);
                c.DrawPath(path, stroke);
                break;
            }
            case EditorGlyph.Check:
            {
                // The check mark uses its own 2.6-unit stroke, heavier than the shared 1.5-unit
                // one.
                using var bold = new SKPaint
                {
                    Color = color,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 2.6f,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                };
                using var path = new SKPath();
                path.MoveTo(4.5f, 10.5f);
                path.LineTo(8.3f, 14.2f);
                path.LineTo(15.5f, 6f);
                c.DrawPath(path, bold);
                break;
            }
        }
    }
}
