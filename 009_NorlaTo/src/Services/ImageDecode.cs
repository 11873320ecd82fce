using System.Runtime.InteropServices;
using SkiaSharp;

namespace NorlaTo.Services;

/// <summary>
/// Decoding for the GTK host: SkiaSharp's codecs first, gdk-pixbuf for whatever they can't read.
/// </summary>
internal static class ImageDecode
{
    // A 4x3 AVIF used to check whether this machine can decode AVIF at all.
    private const string AvifProbe =
        "AAAAGGZ0eXBhdmlmAAAAAGF2aWZtaWYxAAABSm1ldGEAAAAAAAAAIWhkbHIAAAAAAAAAAHBpY3QAAAAAAAAAAAAAAAAAAAAAJGRpbmYAAAAcZHJlZgAAAAAAAAABAAAADHVybCAAAAABAAAADnBpdG0AAAAAAAEAAAAjaWluZgAAAAAAAQAAABVpbmZlAgAAAAABAABhdjAxAAAAAKppcHJwAAAAiGlwY28AAAATY29scm5jbHgAAgACAAaAAAAADGNsbGkAywBAAAAAFGlzcGUAAAAAAAAABAAAAAQAAAAoY2xhcAAAAAQAAAABAAAAAwAAAAEAAAAAAAAAAf/AAAAAgAAAAAAACWlyb3QAAAAAEHBpeGkAAAAAAwgICAAAAAxhdjFDgQAMAAAAABppcG1hAAAAAAAAAAEAAQeBAgMGh4SFAAAAHmlsb2MAAAAARAAAAQABAAAAAQAAAXIAAAAuAAAAAW1kYXQAAAAAAAAAPhIACgwAAAAAj5//AgQEDQgyHBABkgAIIIIoA1kPQb9lu/Vt/Vc/yuKF0vZfJUg=";

    private const string Pixbuf = "libgdk_pixbuf-2.0.so.0";

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_new_from_file")]
    static extern nint gdk_pixbuf_new_from_file(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out nint error);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_apply_embedded_orientation")]
    static extern nint gdk_pixbuf_apply_embedded_orientation(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_get_width")]
    static extern int gdk_pixbuf_get_width(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_get_height")]
    static extern int gdk_pixbuf_get_height(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_get_n_channels")]
    static extern int gdk_pixbuf_get_n_channels(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_get_rowstride")]
    static extern int gdk_pixbuf_get_rowstride(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_get_bits_per_sample")]
    static extern int gdk_pixbuf_get_bits_per_sample(nint pixbuf);

    [DllImport(Pixbuf, EntryPoint = "gdk_pixbuf_read_pixels")]
    static extern nint gdk_pixbuf_read_pixels(nint pixbuf);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_unref")]
    static extern void g_object_unref(nint obj);

    [DllImport("libglib-2.0.so.0", EntryPoint = "g_error_free")]
    static extern void g_error_free(nint error);

    // Returns null rather than throwing on failure; gdk-pixbuf covers every case the SkiaSharp
    // attempt left.
    public static SKBitmap? Decode(string path)
    {
        try
        {
            // Skia can return a bitmap with zero width or height; that counts as a failure and
            // goes on to gdk-pixbuf.
            var bitmap = SKBitmap.Decode(path);
            if (bitmap is not null && bitmap.Width > 0 && bitmap.Height > 0)
                return bitmap;
            bitmap?.Dispose();
        }
        catch (Exception)
        {
            // Fall back to gdk-pixbuf below.
        }

        return DecodeWithPixbuf(path);
    }

    /// <summary>Whether an AVIF file can be decoded here; probed once per process.</summary>
    public static bool CanDecodeAvif() => _avif.Value;

    // Writes the probe file to a private temp folder and decodes it through the same path
    // as every other image.
    static readonly Lazy<bool> _avif = new(() =>
    {
        // The folder name carries the process id, so two running copies never write the same probe
        // file.
        var dir = Path.Combine(Path.GetTempPath(), $"psly-avif-probe-{Environment.ProcessId}");
        try
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "probe.avif");
            File.WriteAllBytes(path, Convert.FromBase64String(AvifProbe));
            using var decoded = Decode(path);
            // Needs the exact 4 by 3 size, so a decode that produced some other image still counts
            // as unsupported.
            return decoded is not null && decoded.Width == 4 && decoded.Height == 3;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot change the answer the probe already
            // reached.
            try { Directory.Delete(dir, true); } catch { }
        }
    });

    static SKBitmap? DecodeWithPixbuf(string path)
    {
        // Every handle is 0 until its call succeeds, so the release below only touches
        // what gdk-pixbuf actually handed over.
        nint pixbuf = 0;
        nint oriented = 0;

        try
        {
            if (!File.Exists(path)) return null;
            pixbuf = gdk_pixbuf_new_from_file(path, out var err);
            // The error is freed whenever one was set, before the null pixbuf is handled.
            if (err != 0) g_error_free(err);
            if (pixbuf == 0) return null;

            oriented = gdk_pixbuf_apply_embedded_orientation(pixbuf);
            // The orientation call returns a separate object, which is used when present; both are
            // released in finally.
            var p = oriented != 0 ? oriented : pixbuf;
            int w = gdk_pixbuf_get_width(p), h = gdk_pixbuf_get_height(p);
            int n = gdk_pixbuf_get_n_channels(p), rowstride = gdk_pixbuf_get_rowstride(p);
            // Anything but 8-bit RGB/RGBA is an image we can't read pixel-for-pixel.
            if (w <= 0 || h <= 0 || gdk_pixbuf_get_bits_per_sample(p) != 8
                || n is not (3 or 4))
                return null;

            var src = gdk_pixbuf_read_pixels(p);
            if (src == 0) return null;

            // Read as straight RGBA first; the last row may be shorter than the stride.
            var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            var pixels = bitmap.GetPixelSpan();
            var rowBytes = new byte[rowstride];
            for (int j = 0; j < h; j++)
            {
                // gdk-pixbuf's last row holds only width times channels bytes, with no stride
                // padding, so copying a full stride there would read past the buffer. For w=10,
                // n=3 the last row takes 30 bytes.
                int take = j == h - 1 ? w * n : rowstride;
                Marshal.Copy(src + j * rowstride, rowBytes, 0, take);
                int dstRow = j * bitmap.RowBytes;
                for (int i = 0; i < w; i++)
                {
                    int s = i * n;
                    int d = dstRow + i * 4;
                    pixels[d + 0] = rowBytes[s + 0];
                    pixels[d + 1] = rowBytes[s + 1];
                    pixels[d + 2] = rowBytes[s + 2];
                    // Three-channel images have no alpha, so they become fully opaque.
                    pixels[d + 3] = n == 4 ? rowBytes[s + 3] : byte.MaxValue;
                }
            }
            // Tells Skia its pixels were written directly through the span, so the draw below sees
            // them.
            bitmap.NotifyPixelsChanged();

            // Then drawn into a premultiplied BGRA bitmap.
            var result = new SKBitmap(
                new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            // Drawing converts the straight RGBA into premultiplied BGRA, so no per-pixel
            // conversion is done by hand.
            using var canvas = new SKCanvas(result);
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(bitmap, 0, 0);
            return result;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (oriented != 0) g_object_unref(oriented);
            if (pixbuf != 0) g_object_unref(pixbuf);
        }
    }
}
