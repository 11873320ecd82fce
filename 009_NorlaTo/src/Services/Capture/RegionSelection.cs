using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace NorlaTo.Services.Capture;

/// <summary>
/// The geometry behind a region capture, as pure functions, kept apart from the overlay window
/// so it can be tested without a display.
/// </summary>
/// <remarks>
/// Every value of this type is in one of three spaces, and the types do not say which
/// (<see cref="ScreenRegion"/> serves logical monitors, pixel monitors and pixel rectangles
/// alike): GTK4 geometry is <b>logical</b> pixels, the compositor's screenshot interfaces are
/// <b>physical</b>, and the two are tied together by a per-monitor scale.
/// </remarks>
internal static class RegionSelection
{
    /// <summary>Releases this small <i>inside</i> the overlay cancel instead of making a screenshot of no region.</summary>
    public const double MinimumDragPixels = 4.0;

    /// <summary>
    /// Orders a drag however it went - down-and-left, a single click, or off either edge - into
    /// a rectangle with a non-negative size.
    /// </summary>
    public static (double X, double Y, double Width, double Height) Normalize(
        double startX, double startY, double endX, double endY)
            => (
                Math.Min(startX, endX),
                Math.Min(startY, endY),
                Math.Abs(endX - startX),
                Math.Abs(endY - startY));

    /// <summary>Whether a drag is a selection rather than a slip of a click which becomes a cancel.</summary>
    public static bool IsSelection(double width, double height)
            => width >= MinimumDragPixels && height >= MinimumDragPixels;

    /// <summary>
    /// A logical monitor's rectangle in pixels, from its logical origin and size and the scale
    /// the compositor rendered it at (below 1 counts as 1).
    /// </summary>
    public static ScreenRegion MonitorPixels(int x, int y, int width, int height, int scale)
    {
        // A scale of 0 or negative would collapse or flip the monitor, so the factor is at least
        // 1. Example: 1920x1080 at (1920,0), scale 2, becomes 3840x2160 at (3840,0).
        var factor = Math.Max(1, scale);
        return new ScreenRegion(x * factor, y * factor, width * factor, height * factor);
    }

    /// <summary>
    /// The bounding rectangle of all monitors, in the space they are given in; empty when there
    /// are none.
    /// </summary>
    public static ScreenRegion LayoutBounds(IReadOnlyList<ScreenRegion> logicalMonitors)
    {
        if (logicalMonitors.Count == 0)
            return new ScreenRegion(0, 0, 0, 0);

        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;
        foreach (var m in logicalMonitors)
        {
            minX = Math.Min(minX, m.X);
            minY = Math.Min(minY, m.Y);
            maxX = Math.Max(maxX, m.X + m.Width);
            maxY = Math.Max(maxY, m.Y + m.Height);
        }
        return new ScreenRegion(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Where one logical monitor falls inside the whole-layout array a screenshot answer is.
    /// </summary>
    /// <remarks>
    /// The still image comes at one scale for the whole layout, so the monitor is placed through
    /// one rescale from layout coordinates to the answer. Each edge is mapped and rounded
    /// separately, so neighbouring monitors meet with no gap and no duplicated column. At scale 1
    /// and on one monitor the rescale is one, so this is the identity. An empty layout gives the
    /// whole still.
    /// </remarks>
    public static ScreenRegion StillPixels(
        ScreenRegion logicalMonitor, ScreenRegion layout, int stillWidth, int stillHeight)
    {
        if (layout.Width <= 0 || layout.Height <= 0)
            return new ScreenRegion(0, 0, stillWidth, stillHeight);

        // Example: a 3840x1080 logical layout in a 7680x2160 still gives rescale 2, so a monitor
        // at logical x 1920 starts at pixel 3840.
        var rescaleX = stillWidth / (double)layout.Width;
        var rescaleY = stillHeight / (double)layout.Height;
        var x = (int)Math.Round((logicalMonitor.X - layout.X) * rescaleX);
        var y = (int)Math.Round((logicalMonitor.Y - layout.Y) * rescaleY);
        // Right and bottom are rounded from the edge itself, not from origin plus width, so the
        // shared edge of two monitors lands on the same column.
        var right = (int)Math.Round((logicalMonitor.X + logicalMonitor.Width - layout.X) * rescaleX);
        var bottom = (int)Math.Round((logicalMonitor.Y + logicalMonitor.Height - layout.Y) * rescaleY);
        return new ScreenRegion(x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Which monitor a point falls in; the first one when it falls in none.
    /// </summary>
    public static int MonitorIndexAt(IReadOnlyList<ScreenRegion> monitors, int x, int y)
    {
        for (var i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            if (x >= m.X && x < m.X + m.Width && y >= m.Y && y < m.Y + m.Height)
                return i;
        }
        // Index 0 is returned even for an empty list, so callers must not index an empty list with
        // it.
        return 0;
    }

    /// <summary>
    /// A drawn selection from its monitor's view space to that monitor's pixels, placed at the
    /// monitor's origin and clamped to the monitor.
    /// </summary>
    /// <remarks>
    /// Edges are mapped separately, with origin and extent derived from the difference.
    /// </remarks>
    public static ScreenRegion ToScreen(
        (double X, double Y, double Width, double Height) selection,
        double viewWidth, double viewHeight,
        ScreenRegion monitor)
    {
        // A zero or negative view size would divide by zero, so the scale falls back to 1.
        var scaleX = viewWidth > 0 ? monitor.Width / viewWidth : 1.0;
        var scaleY = viewHeight > 0 ? monitor.Height / viewHeight : 1.0;

        // Floor/ceiling rather than round: the capture always covers every pixel the drawn
        // selection touches.
        var left = (int)Math.Floor(selection.X * scaleX);
        var top = (int)Math.Floor(selection.Y * scaleY);
        var right = (int)Math.Ceiling((selection.X + selection.Width) * scaleX);
        var bottom = (int)Math.Ceiling((selection.Y + selection.Height) * scaleY);

        // Clamping is relative to the monitor, so a drag off its edge stops at the edge; an
        // all-outside selection comes out with width 0.
        left = Math.Clamp(left, 0, monitor.Width);
        top = Math.Clamp(top, 0, monitor.Height);
        right = Math.Clamp(right, 0, monitor.Width);
        bottom = Math.Clamp(bottom, 0, monitor.Height);

        return new ScreenRegion(monitor.X + left, monitor.Y + top, right - left, bottom - top);
    }

    /// <summary>
    /// Clamps a region to an image's bounds, so it cannot ask for a row or column the image
    /// does not have.
    /// </summary>
    public static ScreenRegion ClampToImage(ScreenRegion region, int imageWidth, int imageHeight)
    {
        var left = Math.Clamp(region.X, 0, imageWidth);
        var top = Math.Clamp(region.Y, 0, imageHeight);
        var right = Math.Clamp(region.X + region.Width, 0, imageWidth);
        var bottom = Math.Clamp(region.Y + region.Height, 0, imageHeight);
        // A region entirely outside gives a zero size rather than a negative one.
        return new ScreenRegion(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Cuts a region out of a picture and writes it as a PNG. Returns the region actually cut,
    /// or <c>null</c> when the picture cannot be read or none of the region lies inside it.
    /// </summary>
    public static ScreenRegion? CropPng(string sourcePath, ScreenRegion region, string destinationPath)
    {
        using var source = SKBitmap.Decode(sourcePath);
        if (source is null)
            return null;

        var clamped = ClampToImage(region, source.Width, source.Height);
        if (clamped.Width <= 0 || clamped.Height <= 0)
            return null;

        // The crop is always 32-bit BGRA premultiplied, whatever the source's format.
        using var cropped = new SKBitmap(new SKImageInfo(clamped.Width, clamped.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(cropped))
        {
            canvas.DrawBitmap(source,
                SKRect.Create(clamped.X, clamped.Y, clamped.Width, clamped.Height),
                SKRect.Create(0, 0, clamped.Width, clamped.Height));
        }

        using var image = SKImage.FromBitmap(cropped);
        // PNG is lossless, so the quality value 100 has no effect on the output.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // An existing destination file is overwritten.
        using var stream = File.Create(destinationPath);
        data.SaveTo(stream);
        return clamped;
    }
}
