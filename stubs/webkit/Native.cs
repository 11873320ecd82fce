// Stands in for the GirCore.WebKit-6.0 / JavaScriptCore-6.0 packages (not served): the shared
// interop helpers of these bindings over Debian's libwebkitgtk-6.0-4.
using System.Runtime.InteropServices;

namespace WebKit.Internal;

internal static class Native
{
    public const string WebKitLib = "libwebkitgtk-6.0.so.4";
    public const string JscLib = "libjavascriptcoregtk-6.0.so.1";
    public const string GLibLib = "libglib-2.0.so.0";

    [DllImport(GLibLib)] public static extern void g_free(IntPtr mem);
    [DllImport(GLibLib)] public static extern IntPtr g_error_copy(IntPtr error);
    [DllImport(GLibLib)] public static extern void g_error_free(IntPtr error);

    /// <summary>A GObject pointer as its managed wrapper, through GirCore's instance cache and factories.</summary>
    public static T Wrap<T>(IntPtr ptr, bool ownedRef) where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider =>
        (T)GObject.Internal.InstanceWrapper.WrapHandle<T>(ptr, ownedRef);

    /// <summary>A new wrapper joins GirCore's toggle-ref cache, as its generated classes do.</summary>
    public static T Track<T>(T obj) where T : GObject.Object
    {
        GObject.Internal.InstanceCache.AddToggleRef(obj);
        return obj;
    }

    public static string? Utf8(IntPtr str) => str == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(str);

    /// <summary>A transfer-full string: read, then freed.</summary>
    public static string? TakeUtf8(IntPtr str)
    {
        var s = Utf8(str);
        if (str != IntPtr.Zero) g_free(str);
        return s;
    }

    /// <summary>The message of a GError (domain, code, message), which is then freed.</summary>
    public static string TakeErrorMessage(IntPtr error)
    {
        var message = Utf8(Marshal.ReadIntPtr(error, 8)) ?? "unknown error";
        g_error_free(error);
        return message;
    }

    /// <summary>A copy of a borrowed GError as GirCore's <see cref="GLib.Error"/>.</summary>
    public static GLib.Error? CopyError(IntPtr error) =>
        error == IntPtr.Zero ? null : new GLib.Error(new GLib.Internal.ErrorOwnedHandle(g_error_copy(error)));

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AsyncReadyCallback(IntPtr source, IntPtr result, IntPtr userData);

    /// <summary>
    /// Starts a GIO-style async call and completes the task from its callback; the callback
    /// delegate is kept alive until it has run.
    /// </summary>
    public static Task<T> RunAsync<T>(Action<AsyncReadyCallback> start, Func<IntPtr, T> finish)
    {
        var tcs = new TaskCompletionSource<T>();
        GCHandle keep = default;
        AsyncReadyCallback callback = (_, result, _) =>
        {
            keep.Free();
            try { tcs.SetResult(finish(result)); }
            catch (Exception ex) { tcs.SetException(ex); }
        };
        keep = GCHandle.Alloc(callback);
        start(callback);
        return tcs.Task;
    }
}
