// Stands in for GirCore.WebKit-6.0's WebKit.WebContext and WebKit.SecurityManager
// (WebKitWebContext, WebKitSecurityManager): custom URI schemes and spell checking.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public delegate void URISchemeRequestCallback(URISchemeRequest request);

public class WebContext : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeSchemeCallback(IntPtr request, IntPtr userData);

    // Registered schemes live as long as the context; their delegates must too.
    private static readonly List<NativeSchemeCallback> s_schemeCallbacks = new();

    protected internal WebContext(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_web_context_get_type());

    /// <summary>
    /// This stub ignores ownedRef, unlike GirCore's generated factory, which hands it to the object
    /// handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new WebContext(new GObject.Internal.ObjectHandle(handle)));

    public static WebContext GetDefault() => Native.Wrap<WebContext>(webkit_web_context_get_default(), false);

    public void RegisterUriScheme(string scheme, URISchemeRequestCallback callback)
    {
        NativeSchemeCallback native = (request, _) => callback(Native.Wrap<URISchemeRequest>(request, false));
        lock (s_schemeCallbacks) s_schemeCallbacks.Add(native);
        webkit_web_context_register_uri_scheme(Handle.DangerousGetHandle(), scheme, native, IntPtr.Zero, IntPtr.Zero);
    }

    public SecurityManager GetSecurityManager() =>
        Native.Wrap<SecurityManager>(webkit_web_context_get_security_manager(Handle.DangerousGetHandle()), false);

    public void SetSpellCheckingEnabled(bool enabled) => webkit_web_context_set_spell_checking_enabled(Handle.DangerousGetHandle(), enabled);

    public void SetSpellCheckingLanguages(string[] languages)
    {
        // A NULL-terminated array of UTF-8 strings, freed once WebKit has copied it.
        var array = new IntPtr[languages.Length + 1];
        try
        {
            for (int i = 0; i < languages.Length; i++) array[i] = Marshal.StringToCoTaskMemUTF8(languages[i]);
            webkit_web_context_set_spell_checking_languages(Handle.DangerousGetHandle(), array);
        }
        finally
        {
            foreach (var p in array) if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
        }
    }

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_web_context_get_type();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_context_get_default();
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_context_register_uri_scheme(IntPtr context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme, NativeSchemeCallback callback, IntPtr userData, IntPtr destroy);
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_web_context_get_security_manager(IntPtr context);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_context_set_spell_checking_enabled(IntPtr context, [MarshalAs(UnmanagedType.Bool)] bool enabled);
    [DllImport(Native.WebKitLib)] private static extern void webkit_web_context_set_spell_checking_languages(IntPtr context, IntPtr[] languages);
}

public class SecurityManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal SecurityManager(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_security_manager_get_type());

    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new SecurityManager(new GObject.Internal.ObjectHandle(handle)));

    public void RegisterUriSchemeAsSecure(string scheme) =>
        webkit_security_manager_register_uri_scheme_as_secure(Handle.DangerousGetHandle(), scheme);

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_security_manager_get_type();
    [DllImport(Native.WebKitLib)] private static extern void webkit_security_manager_register_uri_scheme_as_secure(IntPtr manager, [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme);
}
