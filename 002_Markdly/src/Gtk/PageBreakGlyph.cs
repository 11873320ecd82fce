using System.Runtime.InteropServices;
using Cairo;
using Gtk;
using Markdly.Services;
using Widget = Gtk.Widget;

namespace Markdly.Gtk;

/// <summary>
/// A page break's glyph: a drawn page with a dashed break across its middle.
/// </summary>
/// <remarks>
/// Drawn in the widget's own text colour, or grey where that colour can't be read.
/// </remarks>
internal sealed class PageBreakGlyph : DrawingArea
{
    private const int Size = 16;

    public PageBreakGlyph()
    {
        SetContentWidth(Size);
        SetContentHeight(Size);
        Halign = Align.Center;
        Valign = Align.Center;
        CanTarget = false;
        CanFocus = false;
        SetDrawFunc(Draw);
    }

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        var (r, g, b, a) = Ink();
        cr.SetSourceRgba(r, g, b, a);
        // The 16-pixel drawing is centred in whatever size GTK allocates; flooring the offset
        // keeps the half-pixel coordinates below on pixel centres, so 1-pixel lines stay sharp.
        cr.Translate(Math.Floor((width - Size) / 2d), Math.Floor((height - Size) / 2d));
        cr.LineWidth = 1;
        cr.LineJoin = LineJoin.Miter;
        cr.LineCap = LineCap.Butt;

        // The page, a rectangle with its top-right corner folded.
        cr.MoveTo(4.5, 6);
        cr.LineTo(4.5, 2.5);
        cr.LineTo(10.5, 2.5);
        cr.LineTo(12.5, 4.5);
        cr.LineTo(12.5, 6);
        cr.Stroke();
        cr.MoveTo(10.5, 2.5);
        cr.LineTo(10.5, 4.5);
        cr.LineTo(12.5, 4.5);
        cr.Stroke();

        // The break: three dashes across the page's middle.
        cr.MoveTo(1, 8.5);
        cr.LineTo(4, 8.5);
        cr.MoveTo(6, 8.5);
        cr.LineTo(11, 8.5);
        cr.MoveTo(13, 8.5);
        cr.LineTo(16, 8.5);
        cr.Stroke();

        // The rest of the page below the break.
        cr.MoveTo(4.5, 11);
        cr.LineTo(4.5, 13.5);
        cr.LineTo(12.5, 13.5);
        cr.LineTo(12.5, 11);
        cr.Stroke();
    }

    /// <summary>The widget's own text colour, or grey where GTK can't report it.</summary>
    private (double R, double G, double B, double A) Ink()
    {
        if (!_colorUnavailable)
        {
            try
            {
                gtk_widget_get_color(Handle.DangerousGetHandle(), out var rgba);
                return (rgba.Red, rgba.Green, rgba.Blue, rgba.Alpha);
            }
            catch (Exception error) when (error
                                              is EntryPointNotFoundException or DllNotFoundException)
            {
                _colorUnavailable = true;
                DiagnosticLogBuffer.Shared.Warn("ui",
                    "The page break glyph can't read the text colour; drawing it grey.", error);
            }
        }

        return (0.55, 0.55, 0.58, 1);
    }

    private static bool _colorUnavailable;

    [StructLayout(LayoutKind.Sequential)]
    private struct GdkRgba
    {
        public float Red, Green, Blue, Alpha;
    }

    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_widget_get_color(nint widget, out GdkRgba color);
}
