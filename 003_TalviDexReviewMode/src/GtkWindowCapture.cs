using System.Runtime.InteropServices;
using TaldaTo.ReviewMode;

using Graphene;
using Gsk;
using Gtk;

namespace TalviDex.ReviewMode;

/// <summary>
/// Renders a GTK host window's own drawing tree offscreen — through GSK, so no X or Wayland
/// protocol is consulted.
/// </summary>
public static class GtkWindowCapture
{
	/// <summary>How long a realized window gets for its first frame to reach the clock.</summary>
	internal static readonly TimeSpan FrameWait = TimeSpan.FromMilliseconds(300);

	/// <summary>One rendered frame and the logical size the host saw.</summary>
	public sealed record Result(ReviewImage Image, double Width, double Height);

	/// <summary>
	/// Renders the window through a <see cref="Gtk.WidgetPaintable"/> and GSK's cairo renderer.
	/// When the first attempt yields nothing, the main loop is drained and the capture retried
	/// until <see cref="FrameWait"/> has passed.
	/// </summary>
	public static Result? Capture(Window window)
	{
		ArgumentNullException.ThrowIfNull(window);
		// A window that is already drawn is captured without waiting.
		if (CaptureOnce(window) is { } now) return now;
		var context = GLib.MainContext.Default();
		var deadline = DateTime.UtcNow + FrameWait;
		while (DateTime.UtcNow < deadline)
		{
			while (context.Pending()) context.Iteration(false);
			if (CaptureOnce(window) is { } later) return later;
			// The short sleep keeps the loop from spinning until the 300 ms deadline passes.
			Thread.Sleep(10);
		}
		return null;
	}

	private static Result? CaptureOnce(Window window)
	{
		ArgumentNullException.ThrowIfNull(window);
		var width = window.GetWidth();
		var height = window.GetHeight();
		// Windows that are unmapped or zero-sized give no frame.
		if (width <= 0 || height <= 0 || !window.GetMapped()) return null;
		// A scale factor below 1 is raised to 1, so the viewport never shrinks below the logical
		// size.
		var scale = Math.Max(1, window.GetScaleFactor());
		WidgetPaintable? paintable = null;
		Snapshot? snapshot = null;
		try
		{
			// Unrealized windows have no drawing tree yet.
			if (!window.GetRealized()) return null;
			// The snapshot is scaled so the node covers the window at device resolution.
			paintable = WidgetPaintable.New(window);
			snapshot = Snapshot.New();
			snapshot.Scale(scale, scale);
			paintable.Snapshot(snapshot, width, height);
			var node = snapshot.ToNode();
			if (node is null) return null;
			// For example, an 800×600 window at scale 2 renders a 1600×1200 viewport, while Result
			// still reports 800×600.
			var viewport = Graphene.Rect.Alloc().Init(0, 0, width * scale, height * scale);
			if (RenderOffscreen(node.Handle, viewport.Handle.DangerousGetHandle()) is not { } image) return null;
			return new Result(image, width, height);
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// A failed capture yields no frame.
			return null;
		}
		finally
		{
			// The paintable references the window; it is dropped here explicitly.
			Release(paintable, snapshot);
		}
	}

	private static void Release(WidgetPaintable? paintable, Snapshot? snapshot)
	{
		// Detaching the widget may throw during teardown; the failure is ignored so both objects
		// are still disposed.
		try { paintable?.SetWidget(null); }
		catch (Exception exception) when (exception is not OutOfMemoryException) { /* best-effort */ }
		paintable?.Dispose();
		snapshot?.Dispose();
	}

	/// <summary>Renders a snapshot node offscreen with GSK's cairo renderer.</summary>
	private static ReviewImage? RenderOffscreen(nint node, nint viewport)
	{
		var renderer = gsk_cairo_renderer_new();
		if (renderer == IntPtr.Zero) return null;
		try
		{
			// Realizing cairo's image renderer needs no surface and touches no graphics API.
			if (gsk_renderer_realize(renderer, IntPtr.Zero, out var error) == 0)
			{
				// The GError must be freed when realize fails and returns one.
				if (error != IntPtr.Zero) g_error_free(error);
				return null;
			}
			var texture = gsk_renderer_render_texture(renderer, node, viewport);
			try { return texture == IntPtr.Zero ? null : Download(texture); }
			finally
			{
				if (texture != IntPtr.Zero) g_object_unref(texture);
				// Unrealize runs even when downloading fails, and before the final unref in the
				// outer finally.
				gsk_renderer_unrealize(renderer);
			}
		}
		finally
		{
			g_object_unref(renderer);
		}
	}

	/// <summary>
	/// Downloads a texture as tightly packed BGRA rows. The downloaded rows are premultiplied, so
	/// they are unpremultiplied before they are returned.
	/// </summary>
	public static ReviewImage? Download(Gdk.Texture? texture)
	{
		if (texture is null) return null;
		return Download(texture.Handle.DangerousGetHandle());
	}

	private static unsafe ReviewImage? Download(nint texture)
	{
		var width = gdk_texture_get_width(texture);
		var height = gdk_texture_get_height(texture);
		if (width <= 0 || height <= 0) return null;
		// The stride is width × 4, so rows have no padding: 100×50 gives 20,000 bytes.
		var pixels = new byte[width * height * 4];
		fixed (byte* destination = pixels) gdk_texture_download(texture, (nint)destination, (nuint)(width * 4));
		Unpremultiply(pixels);
		return new ReviewImage(width, height, pixels);
	}

	/// <summary>
	/// Turns premultiplied BGRA pixels into straight alpha in place; fully transparent and fully
	/// opaque pixels are left as they are.
	/// </summary>
	internal static void Unpremultiply(byte[] bgra)
	{
		for (var i = 0; i < bgra.Length; i += 4)
		{
			var a = bgra[i + 3];
			// Alpha 0 would divide by zero, and alpha 255 leaves the channels unchanged.
			if (a is 0 or 255) continue;
			// For example, channel 64 at alpha 128 becomes 64×255/128 = 127; rounding error can
			// push values above 255, so they are clamped.
			bgra[i] = (byte)Math.Min(255, bgra[i] * 255 / a);
			bgra[i + 1] = (byte)Math.Min(255, bgra[i + 1] * 255 / a);
			bgra[i + 2] = (byte)Math.Min(255, bgra[i + 2] * 255 / a);
		}
	}

	[DllImport("libgtk-4.so.1")]
	private static extern void gdk_texture_download(nint texture, nint data, nuint stride);

	[DllImport("libgtk-4.so.1")]
	private static extern int gdk_texture_get_width(nint texture);

	[DllImport("libgtk-4.so.1")]
	private static extern int gdk_texture_get_height(nint texture);

	[DllImport("libgtk-4.so.1")]
	private static extern nint gsk_cairo_renderer_new();

	[DllImport("libgtk-4.so.1")]
	private static extern int gsk_renderer_realize(nint renderer, nint surface, out nint error);

	[DllImport("libgtk-4.so.1")]
	private static extern nint gsk_renderer_render_texture(nint renderer, nint root, nint viewport);

	[DllImport("libgtk-4.so.1")]
	private static extern void gsk_renderer_unrealize(nint renderer);

	[DllImport("libgobject-2.0.so.0")]
	private static extern void g_object_unref(nint obj);

	[DllImport("libglib-2.0.so.0")]
	private static extern void g_error_free(nint error);
}
