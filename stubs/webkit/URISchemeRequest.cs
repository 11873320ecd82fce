// Stands in for GirCore.WebKit-6.0's WebKit.URISchemeRequest (WebKitURISchemeRequest): a request
// for a custom-scheme URI, answered with a stream or an error.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class URISchemeRequest : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal URISchemeRequest(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_uri_scheme_request_get_type());

    /// <summary>
    /// ownedRef is ignored in this stub; GirCore passes it to the handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new URISchemeRequest(new GObject.Internal.ObjectHandle(handle)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public string? GetUri() => Native.Utf8(webkit_uri_scheme_request_get_uri(Ptr));

    public string? GetPath() => Native.Utf8(webkit_uri_scheme_request_get_path(Ptr));

    public WebView GetWebView() => Native.Wrap<WebView>(webkit_uri_scheme_request_get_web_view(Ptr), false);

    public void Finish(Gio.InputStream stream, long length, string? contentType) =>
        webkit_uri_scheme_request_finish(Ptr, stream.Handle.DangerousGetHandle(), length, contentType);

    public void FinishError(GLib.Error error) => webkit_uri_scheme_request_finish_error(Ptr, error.Handle.DangerousGetHandle());

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_uri_scheme_request_get_type();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_uri_scheme_request_get_uri(IntPtr request);
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_uri_scheme_request_get_path(IntPtr request);
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_uri_scheme_request_get_web_view(IntPtr request);
    [DllImport(Native.WebKitLib)] private static extern void webkit_uri_scheme_request_finish(IntPtr request, IntPtr stream, long length, [MarshalAs(UnmanagedType.LPUTF8Str)] string? contentType);
    [DllImport(Native.WebKitLib)] private static extern void webkit_uri_scheme_request_finish_error(IntPtr request, IntPtr error);
}
