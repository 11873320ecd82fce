// Stands in for GirCore.WebKit-6.0's WebKit.UserContentManager (WebKitUserContentManager): script
// message handlers and the script-message-received signal (a JSCValue in WebKitGTK 6.0).
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class UserContentManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal UserContentManager(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_user_content_manager_get_type());

    /// <summary>
    /// ownedRef is ignored in this stub; GirCore passes it to the handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new UserContentManager(new GObject.Internal.ObjectHandle(handle)));

    /// <summary>Makes <c>window.webkit.messageHandlers.{name}.postMessage</c> reach this manager.</summary>
    public bool RegisterScriptMessageHandler(string name, string? worldName) =>
        webkit_user_content_manager_register_script_message_handler(Handle.DangerousGetHandle(), name, worldName);

    private static readonly GObject.Signal<UserContentManager, ScriptMessageReceivedSignalArgs> ScriptMessageReceivedSignal =
        new("script-message-received", nameof(OnScriptMessageReceived));

    public event GObject.SignalHandler<UserContentManager, ScriptMessageReceivedSignalArgs> OnScriptMessageReceived
    {
        add => ScriptMessageReceivedSignal.Connect(this, value);
        remove => ScriptMessageReceivedSignal.Disconnect(this, value);
    }

    public sealed class ScriptMessageReceivedSignalArgs : GObject.SignalArgs
    {
        public JavaScriptCore.Value Value => (JavaScriptCore.Value)Args[1].GetObject();
    }

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_user_content_manager_get_type();
    [DllImport(Native.WebKitLib)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool webkit_user_content_manager_register_script_message_handler(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);
}
