// Stands in for GirCore.WebKit-6.0's WebKit.Settings (WebKitSettings): the members Markdly calls.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class Settings : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal Settings(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_settings_get_type());

    /// <summary>
    /// ownedRef is ignored in this stub; GirCore passes it to the handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new Settings(new GObject.Internal.ObjectHandle(handle)));

    public void SetEnableDeveloperExtras(bool enabled) => webkit_settings_set_enable_developer_extras(Handle.DangerousGetHandle(), enabled);

    public void SetEnableWriteConsoleMessagesToStdout(bool enabled) =>
        webkit_settings_set_enable_write_console_messages_to_stdout(Handle.DangerousGetHandle(), enabled);

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_settings_get_type();
    [DllImport(Native.WebKitLib)] private static extern void webkit_settings_set_enable_developer_extras(IntPtr settings, [MarshalAs(UnmanagedType.Bool)] bool enabled);
    [DllImport(Native.WebKitLib)] private static extern void webkit_settings_set_enable_write_console_messages_to_stdout(IntPtr settings, [MarshalAs(UnmanagedType.Bool)] bool enabled);
}
