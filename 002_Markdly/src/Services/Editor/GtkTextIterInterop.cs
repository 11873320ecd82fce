using System.Runtime.InteropServices;
using Gtk;

namespace Markdly.Services.Editor;

/// <summary>
/// Interop helpers for <see cref="TextIter"/> values that are filled directly by GTK into
/// memory the caller owns, and for buffer signal hooks connected by hand.
/// </summary>
/// <remarks>
/// <para>
/// Each iterator is a zeroed block allocated with <c>g_malloc0</c>, filled by the matching
/// GTK call and wrapped in an owned <c>TextIterOwnedHandle</c>.
/// </para>
/// <para>
/// The insert-text and delete-range hooks are connected through <c>g_signal_connect_data</c>.
/// Exceptions thrown by the managed handler are swallowed, so they never abort the edit.
/// </para>
/// </remarks>
internal static class GtkTextIterInterop
{
    private const string GtkLib = "libgtk-4.so.1";
    private const string GLib = "libglib-2.0.so.0";
    private const string GObjectLib = "libgobject-2.0.so.0";

    // Size of the zeroed block allocated for each iterator.
    private const int TextIterSize = 128;

    [DllImport(GLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr g_malloc0(nuint nBytes);

    [DllImport(GLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_free(IntPtr mem);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr gtk_text_iter_copy(IntPtr iter);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_start_iter(IntPtr buffer, IntPtr iter);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_end_iter(IntPtr buffer, IntPtr iter);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_iter_at_line(IntPtr buffer, IntPtr iter, int lineNumber);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_iter_at_offset(IntPtr buffer, IntPtr iter, int charOffset);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_iter_at_line_offset(
        IntPtr buffer, IntPtr iter, int lineNumber, int charOffset);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_buffer_get_iter_at_mark(IntPtr buffer, IntPtr iter, IntPtr mark);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_text_view_get_iter_at_location(IntPtr textView, IntPtr iter, int x, int y);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int gtk_text_iter_get_line(IntPtr iter);

    [DllImport(GObjectLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong g_signal_connect_data(
        IntPtr instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
        DeleteRangeNative handler,
        IntPtr data,
        IntPtr destroyData,
        int connectFlags);

    /// <summary>
    /// Connects a "before" handler for insert-text on <paramref name="buffer"/>. The
    /// handler gets the buffer pointer and whether the inserted chunk contains a line break.
    /// </summary>
    public static void ConnectBeforeInsertText(
        global::Gtk.TextBuffer buffer, Action<nint, bool> handler)
    {
        InsertTextNative native = (bufferPtr, _, text, length, _) =>
        {
            try
            {
                // A length of -1 means NUL-terminated; scan to a newline or the terminator.
                bool lineBreak = false;
                // A null text pointer leaves lineBreak false, so the handler still runs and is
                // told no line break was inserted.
                if (text != IntPtr.Zero)
                    for (var i = 0; length < 0 || i < length; i++)
                    {
                        // Bytes are read one at a time, so a multi-byte UTF-8 chunk is scanned as
                        // raw bytes; a newline byte never occurs inside a multi-byte sequence.
                        byte ch = Marshal.ReadByte(text, i);
                        // The zero byte only ends the scan for NUL-terminated text; with an
                        // explicit length the loop stops at the length instead.
                        if (ch == 0 && length < 0) break;
                        if (ch == (byte)'\n')
                        {
                            lineBreak = true;
                            break;
                        }
                    }

                // This runs before the insert is applied, because the handler is connected without
                // the after flag.
                handler(bufferPtr, lineBreak);
            }
            catch
            {
                // A throw must not abort the insert.
            }
        };

        // Native code holds only a function pointer, so the delegate is kept alive here.
        lock (KeepAlive) KeepAlive.Add(native);

        // This binding goes to the same native entry point as g_signal_connect_data, but with the
        // insert-text handler's signature.
        g_signal_connect_insert(
            buffer.Handle.DangerousGetHandle(), "insert-text", native,
            IntPtr.Zero, IntPtr.Zero, /* connectFlags */ 0); // not after
    }

    [DllImport(GObjectLib, EntryPoint = "g_signal_connect_data", CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong g_signal_connect_insert(
        IntPtr instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
        InsertTextNative handler,
        IntPtr data,
        IntPtr destroyData,
        int connectFlags);

    /// <summary>
    /// Connects a "before" handler for delete-range on <paramref name="buffer"/>.
    /// The handler receives the buffer pointer and whether the deleted range spans more
    /// than one line.
    /// </summary>
    public static void ConnectBeforeDeleteRange(global::Gtk.TextBuffer buffer, Action<nint, bool> handler)
    {
        DeleteRangeNative native = (bufferPtr, start, end, _) =>
        {
            try
            {
                // Comparing line numbers of the two ends tells whether the deleted range removes a
                // line break: both ends on line 4 gives false, start on 4 and end on 5 gives true.
                bool crossedLines = gtk_text_iter_get_line(start) != gtk_text_iter_get_line(end);
                handler(bufferPtr, crossedLines);
            }
            catch
            {
                // A throw must not abort the delete.
            }
        };

        // Native code holds only a function pointer, so the delegate is kept alive here.
        lock (KeepAlive) KeepAlive.Add(native);

        // The flags are zero, so the handler runs before the default handler deletes the text,
        // while both iterators still point into the text being removed.
        g_signal_connect_data(
            buffer.Handle.DangerousGetHandle(), "delete-range", native,
            IntPtr.Zero, IntPtr.Zero, /* connectFlags */ 0); // not after
    }

    // ---- Caller-owned fills ------------------------------------------------------
    // These go straight to GTK and wrap the filled block in an owned handle.

    public static global::Gtk.TextIter GetStartIter(global::Gtk.TextBuffer buffer)
        => Fill(buffer, (b, p) => gtk_text_buffer_get_start_iter(b, p));

    public static global::Gtk.TextIter GetEndIter(global::Gtk.TextBuffer buffer)
        => Fill(buffer, (b, p) => gtk_text_buffer_get_end_iter(b, p));

    public static global::Gtk.TextIter GetIterAtLine(global::Gtk.TextBuffer buffer, int line)
        => Fill(buffer, (b, p) => gtk_text_buffer_get_iter_at_line(b, p, line));

    public static global::Gtk.TextIter GetIterAtOffset(global::Gtk.TextBuffer buffer, int charOffset)
        => Fill(buffer, (b, p) => gtk_text_buffer_get_iter_at_offset(b, p, charOffset));

    public static global::Gtk.TextIter GetIterAtLineOffset(global::Gtk.TextBuffer buffer, int line, int charOffset)
        => Fill(buffer, (b, p) => gtk_text_buffer_get_iter_at_line_offset(b, p, line, charOffset));

    public static global::Gtk.TextIter GetIterAtMark(global::Gtk.TextBuffer buffer, global::Gtk.TextMark mark)
    {
        // The mark pointer is read once here, before the fill lambda runs.
        var markPtr = mark.Handle.DangerousGetHandle();
        return Fill(buffer, (b, p) => gtk_text_buffer_get_iter_at_mark(b, p, markPtr));
    }

    /// <summary>
    /// The iterator at the given buffer location of <paramref name="view"/>, filled into
    /// memory the caller owns.
    /// </summary>
    public static global::Gtk.TextIter GetIterAtLocation(global::Gtk.TextView view, int x, int y)
    {
        var viewPtr = view.Handle.DangerousGetHandle();
        // The block starts zeroed so fields the GTK call leaves unset read as zero, not as
        // leftover memory.
        var block = g_malloc0((nuint)TextIterSize);
        gtk_text_view_get_iter_at_location(viewPtr, block, x, y);
        return Wrap(block);
    }

    /// <summary>
    /// Every fill allocates a fresh block, so two iterators never share memory; freeing it is left
    /// to the owned handle built by Wrap.
    /// </summary>
    private static global::Gtk.TextIter Fill(global::Gtk.TextBuffer buffer, Action<IntPtr, IntPtr> native)
    {
        var bufferPtr = buffer.Handle.DangerousGetHandle();
        var block = g_malloc0((nuint)TextIterSize);
        native(bufferPtr, block);
        return Wrap(block);
    }

    /// <summary>
    /// The owned handle takes over the block, so the caller must not free it separately.
    /// </summary>
    private static global::Gtk.TextIter Wrap(IntPtr block)
    {
        // The handle frees with gtk_text_iter_free (GSlice before GLib 2.76), so it takes GTK's
        // own copy and the malloc'd block goes back here.
        var copy = gtk_text_iter_copy(block);
        g_free(block);
        return new(new global::Gtk.Internal.TextIterOwnedHandle(copy));
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeleteRangeNative(IntPtr buffer, IntPtr start, IntPtr end, IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InsertTextNative(
        IntPtr buffer, IntPtr location, IntPtr text, int length, IntPtr userData);

    /// <summary>
    /// Delegates added here are never removed, so each connection keeps its delegate for the life
    /// of the process.
    /// </summary>
    private static readonly List<Delegate> KeepAlive = [];
}
