using System.Runtime.InteropServices;
using Gdk;
using TaldaTo.ReviewMode;

namespace TalviDex.ReviewMode;

/// <summary>Pictures off the clipboard, read through <c>libgtk-4</c>'s own
/// <c>gdk_clipboard_read_texture_async</c>.</summary>
/// <remarks>The upcall is a stable static delegate, because a delegate temporary can be
/// collected while native code still holds the pointer.</remarks>
internal static class ClipboardTexture {
	private delegate void AsyncReady(nint source, nint result, nint data);

	[DllImport("libgtk-4.so.1")]
	private static extern void gdk_clipboard_read_texture_async(
		nint clipboard, nint cancellable, AsyncReady callback, nint data);

	[DllImport("libgtk-4.so.1")]
	private static extern nint gdk_clipboard_read_texture_finish(nint clipboard, nint result, out nint error);

	[DllImport("libgtk-4.so.1")]
	private static extern int gdk_texture_get_width(nint texture);

	[DllImport("libgtk-4.so.1")]
	private static extern int gdk_texture_get_height(nint texture);

	[DllImport("libgtk-4.so.1")]
	private static extern void gdk_texture_download(nint texture, nint data, nuint stride);

	[DllImport("libgobject-2.0.so.0")]
	private static extern void g_object_unref(nint obj);

	[DllImport("libglib-2.0.so.0")]
	private static extern void g_error_free(nint error);

	// data is our own id, never a pointer: the dictionary holds the callback.
	private static readonly AsyncReady Ready = OnReady;
	/// <summary>
	/// Keyed by the id passed as user data. The lock guards it because Read and OnReady touch it
	/// from callers that the code does not tie to one thread.
	/// </summary>
	private static readonly Dictionary<nint, Action<ReviewImage?>> Pending = [];
	private static long next;

	internal static void Read(Clipboard clipboard, Action<ReviewImage?> done) {
		nint id = (nint)Interlocked.Increment(ref next);
		lock (Pending) Pending[id] = done;
		gdk_clipboard_read_texture_async(clipboard.Handle.DangerousGetHandle(), nint.Zero, Ready, id);
	}

	private static void OnReady(nint source, nint result, nint data) {
		Action<ReviewImage?>? done = null;
		ReviewImage? image = null;
		try {
			// The entry is removed before anything can throw, so every read leaves the dictionary
			// whether it succeeds or fails.
			lock (Pending) Pending.Remove(data, out done);
			nint texture = gdk_clipboard_read_texture_finish(source, result, out nint error);
			if (error != nint.Zero) g_error_free(error);
			if (texture != nint.Zero) {
				try {
					image = Download(texture);
				} finally {
					g_object_unref(texture);
				}
			}
		} catch (Exception error) when (error is not OutOfMemoryException) {
			image = null;
		}
		try {
			done?.Invoke(image);
		} catch (Exception error) when (error is not OutOfMemoryException) {
			// A failing callback must not reach the main loop.
		}
	}

	// gdk_texture_download hands back premultiplied pixels; the review image keeps straight alpha.
	private static unsafe ReviewImage? Download(nint texture) {
		int width = gdk_texture_get_width(texture);
		int height = gdk_texture_get_height(texture);
		if (BufferSize(width, height) is not { } size) return null;
		var buffer = new byte[size];
		// The stride is four bytes per pixel with no padding, which matches the exact size from
		// BufferSize.
		fixed (byte* pixels = buffer) gdk_texture_download(texture, (nint)pixels, (nuint)(width * 4));
		GtkWindowCapture.Unpremultiply(buffer);
		return new ReviewImage(width, height, buffer);
	}

	// What an 8 MiB encode budget would refuse even after six 0.7 shrinks decodes to nothing;
	// the rest is downloaded into an exact-size buffer.
	internal static int? BufferSize(int w, int h) {
		if (w <= 0 || h <= 0) return null;
		// The size is computed in double, so large edges cannot overflow int before they are
		// compared.
		double bytes = (double)w * h * 4;
		double shrink = Math.Pow(ReviewImageEncoder.ScaleStep, 6);
		long longEdgeCap = (long)(ReviewModeLimit.MaxAttachmentBytes / shrink);
		// Example: 0.7^6 ≈ 0.1176, so the cap is about 71.3 MB. A 4000×4000 picture is 64 MB and
		// passes, while 5000×4000 is 80 MB and gets null.
		return bytes <= longEdgeCap && bytes <= 2_147_483_647 ? (int)bytes : null;
	}
}
