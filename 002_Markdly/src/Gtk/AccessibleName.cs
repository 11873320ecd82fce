using System.Runtime.InteropServices;

namespace Markdly.Gtk;

/// <summary>
/// The spoken name of one widget, and nothing else.
/// </summary>
/// <remarks>
/// The label is handed to GTK as a GValue initialised as a string; GTK copies
/// it, and g_value_unset then releases the string the GValue held. The struct
/// is treated as opaque, so this reserves its 24 bytes rather than modelling
/// its interior.
/// <para>
/// For a button the labelled-by relation is reset first, so the label
/// property set here is what names it.
/// </para>
/// </remarks>
internal static class AccessibleName
{
    private const int PropertyLabel = 4;       // GtkAccessibleProperty.LABEL
    private const int RelationLabelledBy = 10; // GtkAccessibleRelation.LABELLED_BY
    /// <summary>
    /// GType values for fundamental types are their index shifted left by two; the string type's
    /// index is 16.
    /// </summary>
    private const nuint GTypeString = 16 << 2; // G_TYPE_STRING

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    private struct GValue
    {
        public nuint Type;     // GType g_type
        public long Data0;     // the two 8-byte slots of the value's data union
        public long Data1;
    }

    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_accessible_update_property_value(
        nint accessible, int count, [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] int[] properties,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), In] GValue[] values);

    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_accessible_reset_relation(nint accessible, int relation);

    [DllImport("libgobject-2.0.so.0")]
    private static extern nint g_value_init(ref GValue value, nuint type);

    [DllImport("libgobject-2.0.so.0")]
    private static extern void g_value_set_string(ref GValue value, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport("libgobject-2.0.so.0")]
    private static extern void g_value_unset(ref GValue value);

    private static bool _broken;

    public static void Set(global::Gtk.Widget widget, string text)
    {
        if (_broken) return;
        try
        {
            // The raw handle is only used for the calls below while the widget is alive.
            var handle = widget.Handle.DangerousGetHandle();
            if (widget is global::Gtk.Button)
                gtk_accessible_reset_relation(handle, RelationLabelledBy);
            GValue value = default;
            g_value_init(ref value, GTypeString);
            g_value_set_string(ref value, text);
            // The value is copied into an array, so the unset below must target the array element
            // that GTK read.
            GValue[] values = [value];
            gtk_accessible_update_property_value(handle, 1, [PropertyLabel], values);
            // GTK has copied the label by now, so unsetting the GValue frees the string it held.
            g_value_unset(ref values[0]);
        }
        catch (Exception ex)
        {
            // After one failure every later call returns at once, so a missing library or symbol
            // is logged only once.
            _broken = true;
            Services.DiagnosticLogBuffer.Shared.Warn("ui", "Accessible names could not be set.", ex);
        }
    }
}
