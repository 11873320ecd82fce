using System;
using Cairo;
using Gtk;
using SkiaSharp;
using Format = Cairo.Format;

namespace TalviDex;

/// <summary>
/// A DrawingArea whose frames are drawn with Skia: <see cref="RenderFrame"/> paints into a
/// bitmap the size of the area, which is then blitted to Cairo (as GtkPinLayer does).
/// Size changes arrive through the area's own OnResize signal.
/// </summary>
public class SkiaCanvas : DrawingArea
{
    /// <summary>Paints one frame: canvas, width, height.</summary>
    public Action<SKCanvas, int, int>? RenderFrame { get; set; }

    public SkiaCanvas()
    {
        SetDrawFunc(Draw);
        // A canvas fills the space it is given unless its caller says otherwise (005's HUD icon does).
        Hexpand = Vexpand = true;
    }

    /// <summary>Asks GTK for a new frame.</summary>
    public void QueueRender() => QueueDraw();

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        if (width <= 0 || height <= 0 || RenderFrame is null) return;
        // Bgra8888 premultiplied is Cairo's Argb32 byte order on little-endian hosts.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            RenderFrame(canvas, width, height);
            canvas.Flush();
        }
        // Row by row, because the two strides may differ.
        using var surface = new ImageSurface(Format.Argb32, width, height);
        Span<byte> dst = surface.GetData();
        Span<byte> src = bitmap.GetPixelSpan();
        int row = Math.Min(bitmap.RowBytes, surface.Stride);
        for (int y = 0; y < height; y++)
            src.Slice(y * bitmap.RowBytes, row).CopyTo(dst.Slice(y * surface.Stride, row));
        surface.MarkDirty();
        cr.SetSourceSurface(surface, 0, 0);
        cr.Paint();
        surface.Flush();
    }
}
