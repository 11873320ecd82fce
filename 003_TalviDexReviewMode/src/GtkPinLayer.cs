using System;
using System.Collections.Generic;
using TaldaTo.ReviewMode;
using Cairo;
using Gtk;
using SkiaSharp;
using Format = Cairo.Format;
namespace TalviDex.ReviewMode;

/// <summary>
/// The tinted picking overlay. It is a full-size DrawingArea on top of the
/// review window that only takes input while picking is active.
/// </summary>
public sealed class GtkPinLayer : DrawingArea
{
    /// <summary>
    /// GDK keyval for Escape.
    /// </summary>
    private const uint KeyEscape = 65307;

    private readonly Window window;
    private uint flashSource;
    private Widget? focusBefore;

    internal bool Active { get; private set; }

    /// <summary>While set, the overlay paints nothing.</summary>
    internal bool Suppressed { get; set; }

    internal const string Hint = "Click to drop a pin. Press Esc when you're done.";

    private IReadOnlyList<ReviewPin> pins = Array.Empty<ReviewPin>();
    private string message = Hint;

    /// <summary>Called with window coordinates for a left click.</summary>
    internal Action<double, double> OnPin { get; set; } = (_, _) => { };

    /// <summary>Called when picking is ended with Esc or a right click.</summary>
    internal Action OnEnd { get; set; } = () => { };

    /// <summary>Whether the hint bar is drawn and keyboard focus is taken
    /// while picking.</summary>
    internal bool ShowsHint { get; set; } = true;

    internal GtkPinLayer(Window window)
    {
        this.window = window;
        SetName("lanvabex-review-pin-layer");
        // Stays non-targetable until Begin, so clicks reach the page beneath while picking is off.
        SetCanTarget(false);
        Focusable = false;
        Hexpand = true;
        Vexpand = true;
        SetDrawFunc(Draw);

        GestureClick click = GestureClick.New();
        // Button 0 means any button; right clicks have to arrive here for the end check below.
        click.SetButton(0); // any button, so a right click can end picking
        click.OnPressed += (gesture, args) =>
        {
            if (!Active) return;
            if (gesture.GetCurrentButton() == Gdk.Constants.BUTTON_SECONDARY)
            {
                // A right click ends picking the same way Esc does.
                OnEnd();
                return;
            }
            // Pins are reported in window coordinates, so a layer offset inside the window does
            // not shift them.
            if (TranslateCoordinates(window, args.X, args.Y, out double x, out double y))
                OnPin(x, y);
        };
        AddController(click);

        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, args) =>
        {
            // Returning false lets other keys reach other handlers; only Esc during picking is
            // consumed.
            if (!Active || args.Keyval != KeyEscape) return false;
            OnEnd();
            return true;
        };
        AddController(keys);
    }

    internal void Begin(IReadOnlyList<ReviewPin> current)
    {
        // The list is held by reference and read on every draw, so Update must be called after it
        // changes.
        pins = current;
        message = Hint;
        Active = true;
        SetCanTarget(true);
        SetCursorFromName("crosshair");
        if (ShowsHint)
        {
            // Remember who had focus so End can give it back.
            focusBefore = window.GetFocus();
            // The layer must be focusable to receive Esc through its key controller.
            Focusable = true;
            GrabFocus();
        }
        QueueDraw();
    }

    internal void Update(IReadOnlyList<ReviewPin> current)
    {
        pins = current;
        QueueDraw();
    }

    internal void Flash(string text)
    {
        message = text;
        QueueDraw();
        // Removes any pending reset, so a second flash within two seconds gets its full two
        // seconds instead of being cut short.
        if (flashSource != 0) GLib.Functions.SourceRemove(flashSource);
        // One-shot timer: returning false removes the source, and the id is zeroed so it is never
        // removed twice.
        flashSource = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 2000, () => { flashSource = 0; message = Hint; QueueDraw(); return false; });
    }

    /// <summary>Stops picking. If the overlay still holds focus, focus goes
    /// back to the widget that had it before, when that widget is still
    /// mapped in this window. Otherwise the window's focus is cleared.</summary>
    internal void End()
    {
        bool wasActive = Active;
        Active = false;
        // Focus is only touched when this layer still has it, so a user who moved focus elsewhere
        // keeps it.
        if (wasActive && HoldsFocus())
        {
            Widget? gtkFocus = focusBefore;
            // The earlier widget may have been unmapped or moved to another window while picking;
            // it gets focus back only if it still lives here.
            if (gtkFocus != null && gtkFocus.GetMapped() && gtkFocus.GetRoot() is Window root && root.Handle.DangerousGetHandle() == window.Handle.DangerousGetHandle())
                gtkFocus.GrabFocus();
            // If the grab failed or no earlier widget remained, focus is cleared so it does not
            // stay on a layer that is about to become unfocusable.
            if (HoldsFocus())
                window.SetFocus(null);
        }
        focusBefore = null;
        Focusable = false;
        SetCanTarget(false);
        SetCursor(null);
        QueueDraw();
    }

    /// <summary>True only while the overlay itself is the window's focus
    /// widget.</summary>
    private bool HoldsFocus()
    {
        Widget? f = window.GetFocus();
        return f?.Handle.DangerousGetHandle() == Handle.DangerousGetHandle();
    }

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        if (width <= 0 || height <= 0 || !Active || Suppressed) return;
        // Bgra8888 premultiplied matches Cairo's Argb32 byte order on little-endian hosts, so rows
        // can be copied unchanged.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            Render(canvas, width, height);
            canvas.Flush();
        }
        // Copy the pixels into a Cairo surface row by row, because the two row
        // strides may differ.
        using var surface = new ImageSurface(Format.Argb32, width, height);
        Span<byte> dst = surface.GetData();
        Span<byte> src = bitmap.GetPixelSpan();
        int row = Math.Min(bitmap.RowBytes, surface.Stride);
        for (int y = 0; y < height; y++)
            src.Slice(y * bitmap.RowBytes, row).CopyTo(dst.Slice(y * surface.Stride, row));
        // Tells Cairo the data was written directly, so it drops any cached copy of the surface.
        surface.MarkDirty();
        cr.SetSourceSurface(surface, 0, 0);
        cr.Paint();
        surface.Flush();
    }

    private void Render(SKCanvas canvas, int width, int height)
    {
        // Nearly transparent, yet non-zero alpha, so the whole overlay gets painted.
        canvas.Clear(new SKColor(0, 0, 0, 3)); // faint tint over the whole overlay

        // Pins are stored in window coordinates; shift them into the overlay's.
        TranslateCoordinates(window, 0, 0, out double ox, out double oy);

        for (int i = 0; i < pins.Count; i++)
            SkiaPinMark.Draw(canvas,
                i + 1,
                (float)(pins[i].X - ox),
                (float)(pins[i].Y - oy));

        if (!ShowsHint) return;

        using var font = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 13);
        using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var backingPaint = new SKPaint { Color = new SKColor(0, 0, 0, 200), IsAntialias = true };
        float textWidth = font.MeasureText(message);
        font.GetFontMetrics(out SKFontMetrics metrics);
        float barHeight = metrics.Descent - metrics.Ascent;
        // The bar is centred, with 14 px padding each side, and sits 40 px above the bottom edge.
        var backing = new SKRect((width - textWidth) / 2 - 14, height - barHeight - 14 - 40, (width + textWidth) / 2 + 14, height - 40);
        canvas.DrawRoundRect(backing, backing.Height / 2, backing.Height / 2, backingPaint);
        // Subtracting the negative ascent puts the baseline one ascent below the 7 px top padding.
        canvas.DrawText(message, backing.Left + 14, backing.Top + 7 - metrics.Ascent, SKTextAlign.Left, font, textPaint);
    }

}
