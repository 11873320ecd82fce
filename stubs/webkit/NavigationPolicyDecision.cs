// Stands in for GirCore.WebKit-6.0's WebKit.PolicyDecision, NavigationPolicyDecision,
// NavigationAction and URIRequest: enough to read where a navigation goes and refuse it.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class PolicyDecision : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal PolicyDecision(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_policy_decision_get_type());

    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new PolicyDecision(new GObject.Internal.ObjectHandle(handle)));

    public void Ignore() => webkit_policy_decision_ignore(Handle.DangerousGetHandle());

    public void Use() => webkit_policy_decision_use(Handle.DangerousGetHandle());

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_policy_decision_get_type();
    [DllImport(Native.WebKitLib)] private static extern void webkit_policy_decision_ignore(IntPtr decision);
    [DllImport(Native.WebKitLib)] private static extern void webkit_policy_decision_use(IntPtr decision);
}

public class NavigationPolicyDecision : PolicyDecision, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal NavigationPolicyDecision(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_navigation_policy_decision_get_type());

    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new NavigationPolicyDecision(new GObject.Internal.ObjectHandle(handle)));

    /// <summary>Borrowed from the decision; valid while the decision is.</summary>
    public NavigationAction GetNavigationAction() =>
        new(webkit_navigation_policy_decision_get_navigation_action(Handle.DangerousGetHandle()));

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_navigation_policy_decision_get_type();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
}

/// <summary>WebKitNavigationAction, a boxed struct borrowed from its decision.</summary>
public sealed class NavigationAction
{
    private readonly IntPtr _ptr;

    internal NavigationAction(IntPtr ptr) => _ptr = ptr;

    public URIRequest GetRequest() => new(webkit_navigation_action_get_request(_ptr));

    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_navigation_action_get_request(IntPtr action);
}

/// <summary>WebKitURIRequest, borrowed from its navigation action.</summary>
public sealed class URIRequest
{
    private readonly IntPtr _ptr;

    internal URIRequest(IntPtr ptr) => _ptr = ptr;

    public string? GetUri() => Native.Utf8(webkit_uri_request_get_uri(_ptr));

    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
}
