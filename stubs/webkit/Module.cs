// Stands in for GirCore.WebKit-6.0's WebKit.Module: registers these bindings' wrapper types with
// GirCore so objects arriving in signals (decisions, script values, requests) get them.
using GObject.Internal;

namespace WebKit;

public static class Module
{
    private static bool s_initialized;

    public static void Initialize()
    {
        if (s_initialized) return;
        s_initialized = true;
        Gtk.Module.Initialize();
        Register<WebView>();
        Register<Settings>();
        Register<UserContentManager>();
        Register<WebContext>();
        Register<SecurityManager>();
        Register<URISchemeRequest>();
        Register<PolicyDecision>();
        Register<NavigationPolicyDecision>();
        Register<PrintOperation>();
        Register<JavaScriptCore.Value>();
    }

    private static void Register<T>() where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider =>
        DynamicInstanceFactory.Register(T.GetGType(), T.Create);
}
