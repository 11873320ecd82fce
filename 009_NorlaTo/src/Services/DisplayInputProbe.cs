using System.Runtime.InteropServices;
using Gdk;
using GObject;

namespace NorlaTo.Services;

/// <summary>
/// How much X input is pending on the default display, without removing any of it.
/// </summary>
/// <remarks>
/// The queue is asked directly: bytes pending on GDK's own X connection, plus events already
/// read off that connection by Xlib but not yet handed over. The connection fd is GDK's private
/// channel to the X server. If it cannot be verified as that socket, there is no answer, and
/// every caller keeps the behaviour it had without one.
/// </remarks>
internal static class DisplayInputProbe
{
    // ioctl: bytes pending to be read, without consuming them.
    const ulong FIONREAD = 0x541B;

    // Every X event packet is 32 bytes.
    const int XEventBytes = 32;

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_type_name_from_instance")]
    static extern nint g_type_name_from_instance(nint instance);

    [DllImport("libgtk-4.so.1", EntryPoint = "gdk_x11_display_get_xdisplay")]
    static extern nint gdk_x11_display_get_xdisplay(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XConnectionNumber")]
    static extern int XConnectionNumber(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XQLength")]
    static extern int XQLength(nint display);

    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    static extern int ioctl(int fd, ulong request, out int value);

    /// <summary>
    /// Returns a question that answers with the number of bytes of input pending. That is X
    /// input on GDK's connection plus the events Xlib has read off it but not yet handed over.
    /// Returns null when there is no GDK X connection to ask. The question itself answers null
    /// when the connection can no longer be verified or asked.
    /// </summary>
    public static Func<int?>? ForDefaultDisplay()
    {
        try
        {
            var display = Display.GetDefault();
            if (display is null) return null;
            nint native = display.Handle.DangerousGetHandle();

            // A Wayland display is not a queue of X events at all.
            var type = g_type_name_from_instance(native);
            // GDK reports its backend through the GObject type name, so this is how an X11 display
            // is told apart from any other without linking the X11 backend's types.
            if (Marshal.PtrToStringUTF8(type) != "GdkX11Display")
                return null;

            nint xdisplay = gdk_x11_display_get_xdisplay(native);
            if (xdisplay == nint.Zero) return null;
            // The connection number is the fd of the X socket inside this process; a negative
            // number means Xlib has none to give.
            int fd = XConnectionNumber(xdisplay);
            if (fd < 0) return null;

            // Prove the link really is a socket before trusting it.
            string? socket = LinkOf(fd);
            if (socket is null || !socket.StartsWith("socket:", StringComparison.Ordinal))
                return null;

            return () =>
            {
                // The fd could have been closed and reused between reading it above and
                // asking here; re-verify each time so a reused number is never asserted.
                if (LinkOf(fd) is not { } now || now != socket) return null;

                // Events already read off the connection are not in the kernel buffer any more.
                if (ioctl(fd, FIONREAD, out int bytes) != 0) return null;
                // XQLength counts events, not bytes, so each is weighted at a packet's 32 bytes; 2
                // queued events and 40 kernel bytes answer 104. A negative count is taken as zero.
                return bytes + XEventBytes * Math.Max(0, XQLength(xdisplay));
            };
        }
        catch
        {
            // Any failure in the native calls above, such as a missing library, means no probe
            // rather than a throw.
            return null;
        }
    }

    /// <summary>
    /// The link target, not the fd number, is what identifies the socket, since numbers are reused
    /// once closed.
    /// </summary>
    static string? LinkOf(int fd)
    {
        try
        {
            // The kernel names a socket in this link by its inode, e.g. "socket:[1234]".
            return new FileInfo($"/proc/self/fd/{fd}").LinkTarget;
        }
        catch
        {
            // An fd that no longer exists, or a link that cannot be read, gives null, which
            // callers take as "not the same socket".
            return null;
        }
    }
}
