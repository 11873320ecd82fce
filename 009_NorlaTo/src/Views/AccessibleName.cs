using System;
using System.Runtime.InteropServices;

namespace NorlaTo.Views;

/// <summary>
/// Gives a widget an accessible name so a screen reader announces it.
///
/// GTK has no `accessibility-name` style property; the accessible-name
/// property only exists as a `GtkAccessibleProperty` you write through
/// `gtk_accessible_update_property_value` with a GValue. TaldaTo’s
/// binding exposes neither, so this is the minimal raw call: string-typed
/// GValue storage set via `g_value_set_string`.
/// </summary>
internal static class AccessibleName
{
    // GValue is big enough for any GType; content is treated as a string
    // by GTK because the GType stored inside is G_TYPE_STRING.
    private const int GValueSize = 24;
    /// <summary>
    /// Each GType is numbered; this is the fixed number GObject gives the string type, and
    /// g_value_init needs the string type before g_value_set_string can store into the GValue.
    /// </summary>
    private const nint GTypeString = 64;

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_value_init(nint value, nint gType);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_value_set_string(
        nint value, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_value_unset(nint value);

    // void gtk_accessible_update_property_value(GtkAccessible*, int n_properties, int* properties, GValue* values)
    [DllImport("libgtk-4.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_accessible_update_property_value(
        nint accessible, int nProperties, int[] properties, nint values);

    // GtkAccessibleProperty.LABEL.
    private const int AccessibleLabel = 4;

    public static void Set(global::Gtk.Widget widget, string name)
    {
        nint value = nint.Zero;
        try
        {
            value = Marshal.AllocHGlobal(GValueSize);
            // g_value_init expects storage that is still all zeros, so the buffer is cleared byte
            // by byte first; AllocHGlobal hands back uninitialized memory.
            for (var i = 0; i < GValueSize; i++) Marshal.WriteByte(value, i, 0);
            g_value_init(value, GTypeString);
            g_value_set_string(value, name);
            int[] properties = [AccessibleLabel];
            gtk_accessible_update_property_value(widget.Handle.DangerousGetHandle(),
                1, properties, value);
            // The GValue holds its own copy of the string, so it is unset to release that copy
            // before the buffer itself is freed below.
            g_value_unset(value);
        }
        catch (Exception ex)
        {
            // Not being able to name a widget must not break its view —
            // it stays unnamed, never broken.
            Utilities.Log.Warn($"Accessible name unavailable: {ex.GetType().Name}", "ui");
        }
        finally
        {
            // Freed even when a native call throws; the zero check covers a failed allocation that
            // never assigned the pointer.
            if (value != nint.Zero) Marshal.FreeHGlobal(value);
        }
    }
}
