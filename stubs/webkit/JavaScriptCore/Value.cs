// Stands in for GirCore.JavaScriptCore-6.0's JavaScriptCore.Value (JSCValue): reading a script
// result, over Debian's libjavascriptcoregtk-6.0.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace JavaScriptCore;

public class Value : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal Value(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(jsc_value_get_type());

    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new Value(new GObject.Internal.ObjectHandle(handle)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool IsString() => jsc_value_is_string(Ptr);

    public bool IsNumber() => jsc_value_is_number(Ptr);

    public double ToDouble() => jsc_value_to_double(Ptr);

    public bool ToBoolean() => jsc_value_to_boolean(Ptr);

    /// <summary>The value converted to a string, as JavaScript's String(value) would.</summary>
    public override string ToString() => Native.TakeUtf8(jsc_value_to_string(Ptr)) ?? string.Empty;

    [DllImport(Native.JscLib)] private static extern nuint jsc_value_get_type();
    [DllImport(Native.JscLib)][return: MarshalAs(UnmanagedType.Bool)] private static extern bool jsc_value_is_string(IntPtr value);
    [DllImport(Native.JscLib)][return: MarshalAs(UnmanagedType.Bool)] private static extern bool jsc_value_is_number(IntPtr value);
    [DllImport(Native.JscLib)] private static extern double jsc_value_to_double(IntPtr value);
    [DllImport(Native.JscLib)][return: MarshalAs(UnmanagedType.Bool)] private static extern bool jsc_value_to_boolean(IntPtr value);
    [DllImport(Native.JscLib)] private static extern IntPtr jsc_value_to_string(IntPtr value);
}
