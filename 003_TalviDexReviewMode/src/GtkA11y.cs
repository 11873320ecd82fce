using System;
using System.Runtime.InteropServices;
using Gtk;

namespace TalviDex.ReviewMode;

/// <summary>
/// Sets a widget's accessible label through the raw C entry points, passing
/// the text as a GValue. GTypeString and GValueSize match gvalue.h, and
/// property 4 is GTK_ACCESSIBLE_PROPERTY_LABEL. A missing library or symbol
/// is ignored.
/// </summary>
internal static class GtkA11y
{
    /// <summary>
    /// Fundamental type number 16 shifted left by two, as GLib builds fundamental type ids.
    /// </summary>
    private const nuint GTypeString = 16 << 2;
    private const int GValueSize = 24;

    [DllImport("libgtk-4.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_accessible_update_property_value(nint self, int n, int[] properties, nint values);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_value_init(nint value, nuint type);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void g_value_set_string(nint value, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_value_unset(nint value);

    internal static void SetLabel(Widget widget, string label)
    {
        IntPtr value = Marshal.AllocHGlobal(GValueSize);
        try
        {
            // g_value_init expects a zeroed GValue, so every byte is cleared before it runs.
            for (int i = 0; i < GValueSize; i++) Marshal.WriteByte(value, i, 0);
            g_value_init(value, GTypeString);
            g_value_set_string(value, label);
            gtk_accessible_update_property_value(widget.Handle.DangerousGetHandle(), 1, new[] { 4 /* GTK_ACCESSIBLE_PROPERTY_LABEL */ }, value);
            // Frees the copy of the string that the GValue holds; the unmanaged block itself is
            // released in finally.
            g_value_unset(value);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        finally
        {
            // Runs even when the library or symbol is missing, so the block is freed on every
            // path.
            Marshal.FreeHGlobal(value);
        }
    }
}
