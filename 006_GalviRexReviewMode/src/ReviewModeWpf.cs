using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using TaldaTo;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// One static call: arms the whole Review Mode surface for every window this process opens.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ReviewModeWpf
{
    internal static WpfReviewWindowHost? Host { get; set; }
    internal static ReviewModeSession Session { get; set; } = ReviewModeSession.Shared;

    public static void Start(
        TaldaToManager manager, ReviewModeConfiguration configuration,
        IReviewModeContext context, ManualReportPalette? palette = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(context);

        // A second Start is a no-op and keeps the first host, palette and wiring; its arguments
        // are checked but then ignored.
        if (Host != null) return;
        var host = new WpfReviewWindowHost(Session, palette ?? DefaultPalette);
        // Host is set before the session starts, so anything the session raises during Start
        // already finds it.
        Host = host;

        Session.Start(manager, configuration, context, host);
        Wire(Session);

        // Whenever the app becomes active again, the session is told so it can react to the
        // user having been elsewhere.
        var application = Application.Current;
        // Null when there is no WPF Application, for example in a host without one; then
        // activation is never reported.
        if (application != null)
        {
            application.Activated += (_, _) => Session.AppDidBecomeActive();
        }
    }

    /// <summary>
    /// The test seam: installs the given session and a fresh host with the same wiring as
    /// <see cref="Start"/>, without starting the session.
    /// </summary>
    internal static WpfReviewWindowHost StartForTests(ReviewModeSession session, ManualReportPalette? palette = null)
    {
        // Replaces the session for every later caller, including rows and sections already loaded.
        Session = session;
        var host = new WpfReviewWindowHost(session, palette ?? DefaultPalette);
        Host = host;
        Wire(session);
        return host;
    }

    private static void Wire(ReviewModeSession session)
    {
        // When whether the control shows changes, commands are asked again whether they can
        // run; WPF's hook for that is CommandManager's.
        session.ShowsControlChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Puts the Review button in a window, with the default shortcut.</summary>
    public static void AttachWindow(Window window) => AttachWindow(window, DefaultShortcut);

    public static void AttachWindow(Window window, KeyGesture shortcut)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Does nothing until Start has created a host.
        Host?.Attach(window, shortcut, true);
    }

    /// <summary>
    /// The id a window's reports carry. Null for a window this process didn't attach.
    /// </summary>
    public static Guid? WindowId(Window? window)
        => Host is { } host && window != null && host.IsAttached(window) ? host.IdFor(window) : null;

    /// <summary>Opens the flow for the given window, or for the most recently used one when none is given.</summary>
    public static void OpenFromMenu(Window? window)
    {
        if (Host is not { } host) return;
        // Unlike the menu row, an unattached window passed here still goes through IdFor instead
        // of falling back to the recent window.
        Session.OpenFromMenu(window != null ? host.IdFor(window) : MenuWindowId(host));
    }

    internal static Guid? MenuWindowId(WpfReviewWindowHost host)
    {
        var id = host.MostRecentWindowId;
        // The recent id is dropped if the host no longer holds that window, so the flow never
        // targets a closed window.
        return id is { } value && host.HasWindow(value) ? value : null;
    }

    /// <summary>
    /// Control+Alt+Shift+F, used by the single-argument AttachWindow.
    /// </summary>
    public static KeyGesture DefaultShortcut { get; } = new(Key.F, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

    private static SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen so the shared default palette can be used from any thread and never be changed by
        // a caller.
        brush.Freeze();
        return brush;
    }

    public static ManualReportPalette DefaultPalette { get; } = new(
        Frozen(System.Windows.Media.Color.FromRgb(30, 30, 32)),
        Frozen(System.Windows.Media.Color.FromRgb(242, 242, 245)),
        Frozen(System.Windows.Media.Color.FromRgb(169, 169, 178)),
        Frozen(System.Windows.Media.Color.FromRgb(59, 110, 245)),
        Frozen(System.Windows.Media.Color.FromRgb(255, 255, 255)));
}
