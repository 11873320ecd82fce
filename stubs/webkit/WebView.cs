// Stands in for GirCore.WebKit-6.0's WebKit.WebView (WebKitWebView): the members Markdly calls,
// over Debian's libwebkitgtk-6.0-4.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class WebView : Gtk.Widget, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal WebView(Gtk.Internal.WidgetHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_web_view_get_type());

    /// <summary>
    /// This stub ignores ownedRef, unlike GirCore's generated factory, which hands it to the object
    /// handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new WebView(new Gtk.Internal.WidgetHandle(handle)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static WebView New() => Native.Wrap<WebView>(webkit_web_view_new(), true);

    public Settings GetSettings() => Native.Wrap<Settings>(webkit_web_view_get_settings(Ptr), false);

    public UserContentManager GetUserContentManager() =>
        Native.Wrap<UserContentManager>(webkit_web_view_get_user_content_manager(Ptr), false);

    public void LoadUri(string uri) => webkit_web_view_load_uri(Ptr, uri);

    public void LoadHtml(string content, string? baseUri) => webkit_web_view_load_html(Ptr, content, baseUri);

    public void StopLoading() => webkit_web_view_stop_loading(Ptr);

    public void SetBackgroundColor(Gdk.RGBA rgba) => webkit_web_view_set_background_color(Ptr, rgba.Handle.DangerousGetHandle());

    /// <summary>Runs the script in the page; the task ends with its result or the page's error.</summary>
    public Task<JavaScriptCore.Value> EvaluateJavascriptAsync(string script) => Native.RunAsync(
        callback => webkit_web_view_evaluate_javascript(Ptr, script, -1, null, null, IntPtr.Zero, callback, IntPtr.Zero),
        result =>
        {
            var value = webkit_web_view_evaluate_javascript_finish(Ptr, result, out var error);
            if (error != IntPtr.Zero) throw new InvalidOperationException(Native.TakeErrorMessage(error));
            return Native.Wrap<JavaScriptCore.Value>(value, true);
        });

    private static readonly GObject.Signal<WebView, LoadChangedSignalArgs> LoadChangedSignal = new("load-changed", nameof(OnLoadChanged));
    private static readonly GObject.ReturningSignal<WebView, LoadFailedSignalArgs, bool> LoadFailedSignal = new("load-failed", nameof(OnLoadFailed));
    private static readonly GObject.ReturningSignal<WebView, DecidePolicySignalArgs, bool> DecidePolicySignal = new("decide-policy", nameof(OnDecidePolicy));
    private static readonly GObject.Signal<WebView, WebProcessTerminatedSignalArgs> WebProcessTerminatedSignal = new("web-process-terminated", nameof(OnWebProcessTerminated));

    public event GObject.SignalHandler<WebView, LoadChangedSignalArgs> OnLoadChanged
    {
        add => LoadChangedSignal.Connect(this, value);
        remove => LoadChangedSignal.Disconnect(this, value);
    }

    public event GObject.ReturningSignalHandler<WebView, LoadFailedSignalArgs, bool> OnLoadFailed
    {
        add => LoadFailedSignal.Connect(this, value);
        remove => LoadFailedSignal.Disconnect(this, value);
    }

    public event GObject.ReturningSignalHandler<WebView, DecidePolicySignalArgs, bool> OnDecidePolicy
    {
        add => DecidePolicySignal.Connect(this, value);
        remove => DecidePolicySignal.Disconnect(this, value);
    }

    public event GObject.SignalHandler<WebView, WebProcessTerminatedSignalArgs> OnWebProcessTerminated
    {
        add => WebProcessTerminatedSignal.Connect(this, value);
        remove => WebProcessTerminatedSignal.Disconnect(this, value);
    }

    public sealed class LoadChangedSignalArgs : GObject.SignalArgs
    {
        public LoadEvent LoadEvent => (LoadEvent)Args[1].GetEnum();
    }

    public sealed class LoadFailedSignalArgs : GObject.SignalArgs
    {
        public LoadEvent LoadEvent => (LoadEvent)Args[1].GetEnum();
        public string FailingUri => Args[2].GetString();
        public GLib.Error? Error => Native.CopyError(Args[3].GetBoxed());
    }

    public sealed class DecidePolicySignalArgs : GObject.SignalArgs
    {
        public PolicyDecision Decision => (PolicyDecision)Args[1].GetObject();
        public PolicyDecisionType DecisionType => (PolicyDecisionType)Args[2].GetEnum();
    }

    public sealed class WebProcessTerminatedSignalArgs : GObject.SignalArgs
    {
        public WebProcessTerminationReason Reason => (WebProcessTerminationReason)Args[1].GetEnum();
    }

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_web_view_get_type();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_view_new();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_view_get_settings(IntPtr view);
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_view_get_user_content_manager(IntPtr view);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_view_load_uri(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_view_load_html(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string content, [MarshalAs(UnmanagedType.LPUTF8Str)] string? baseUri);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_view_stop_loading(IntPtr view);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_view_set_background_color(IntPtr view, IntPtr rgba);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_view_evaluate_javascript(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName, [MarshalAs(UnmanagedType.LPUTF8Str)] string? sourceUri, IntPtr cancellable, Native.AsyncReadyCallback callback, IntPtr userData);
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);
}
