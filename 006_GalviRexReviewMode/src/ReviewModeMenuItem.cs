using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalviRex.ReviewMode;

/// <summary>
/// The ready-made Send Review menu row, anywhere you want one.
/// </summary>
/// <remarks>
/// It shows only while the session says the review control is showing, and its shortcut
/// text follows the window it sits in. Being a MenuItem, it takes the host's MenuItem style
/// through a resource reference, so a host that restyles MenuItem app-wide still flows through.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ReviewModeMenuItem : MenuItem
{
    public const string HeaderText = "Send _Review…";

    public ReviewModeMenuItem()
    {
        Header = HeaderText;
        // Resolved against the host's MenuItem style, falling back to WPF's own when there
        // is none.
        SetResourceReference(StyleProperty, typeof(MenuItem));
        AutomationProperties.SetAutomationId(this, "lanvabex.reviewMode.menuItem");
        // Set once here so a row built while the control is hidden never flashes visible before
        // Loaded runs.
        Visibility = ReviewModeWpf.Session.ShowsControl ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) =>
        {
            // Subscribed only while loaded, so a row dropped from its menu does not stay reachable
            // from the shared session.
            ReviewModeWpf.Session.ShowsControlChanged += Follow;
            // Catches any change made while the row was unloaded.
            Follow(this, EventArgs.Empty);
        };
        Unloaded += (_, _) => ReviewModeWpf.Session.ShowsControlChanged -= Follow;
        SubmenuOpened += (_, _) => Follow(this, EventArgs.Empty);
    }

    internal Window? OwningWindow()
    {
        // A row inside a context menu is not in the window's tree, so it falls through to the
        // placement target.
        if (Window.GetWindow(this) is { } direct) return direct;
        for (DependencyObject? node = this; node != null;
            node = LogicalTreeHelper.GetParent(node) ?? VisualTreeHelper.GetParent(node))
        {
            if (node is ContextMenu { PlacementTarget: { } target })
                return Window.GetWindow(target);
        }
        return null;
    }

    private void Follow(object sender, EventArgs e)
    {
        // The event may fire off the UI thread; the update is marshalled back here.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Follow(sender, e)); return; }
        Visibility = ReviewModeWpf.Session.ShowsControl ? Visibility.Visible : Visibility.Collapsed;
        var window = ReviewModeWpf.Host;
        // Empty shortcut text when there is no host or no owning window.
        var gesture = window?.GestureFor(OwningWindow());
        InputGestureText = gesture?.GetDisplayStringForCulture(CultureInfo.CurrentUICulture) ?? "";
    }

    protected override void OnClick()
    {
        base.OnClick();
        var host = ReviewModeWpf.Host;
        if (host == null) return;
        var window = OwningWindow();
        // A window the host never attached has no id of its own, so the most recently used window
        // stands in, or null when that one is gone.
        ReviewModeWpf.Session.OpenFromMenu(window != null && host.IsAttached(window) ? host.IdFor(window) : ReviewModeWpf.MenuWindowId(host));
    }
}
