namespace Markdly.ViewModels;

/// <summary>
/// What a freshly signed-in launch does. Apply uses what was displayed without
/// another fetch; Confirm shows the holding beat, then applies; Resolve fetches first.
/// </summary>
internal enum PostAuthRouteKind
{
    /// <summary>Fetch the entitlement before routing.</summary>
    ResolveOnLaunch,

    /// <summary>Apply the snapshot that was displayed; no fetch.</summary>
    ApplyInlineSnapshot,

    /// <summary>Show the signing-in beat, then apply the snapshot.</summary>
    ConfirmThenApply,
}

/// <summary>
/// Which kind of purchase wait, if any, is running.
/// </summary>
internal enum PurchaseWatchKind
{
    /// <summary>No purchase wait.</summary>
    None,

    /// <summary>The background restore-scan window.</summary>
    Passive,

    /// <summary>An interactive activation watch: anything it yields is activating.</summary>
    Activation,
}

/// <summary>
/// The only screens the shell can show. Each platform points its own views
/// at <see cref="ShellViewModel.Screen"/> and renders accordingly, so the
/// orchestration is shared without forcing a shared visual design.
/// </summary>
public enum ShellScreen
{
    /// <summary>
    /// Loading is 0, the default of any ShellScreen not yet assigned, so an unset screen reads as
    /// the loading state rather than a real one.
    /// </summary>
    Loading,
    Welcome,
    SignIn,
    Money,
    Editor,
    Settings,
}
