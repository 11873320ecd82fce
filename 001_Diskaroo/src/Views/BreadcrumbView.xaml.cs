/*
 * Renders a trail of FileNode items into SegmentsPanel and reports clicks to its owner through two
 * events. Each SetPath call rebuilds the whole panel. Every node except the last becomes a
 * clickable segment that raises SegmentClicked with that node, and the last node is shown as the
 * current location. BackClicked forwards the back button, whose enabled state comes from the
 * caller's canGoBack on each SetPath call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Diskaroo.Models;

namespace Diskaroo.Views;

public partial class BreadcrumbView : UserControl
{
    public event EventHandler<FileNode>? SegmentClicked;
    public event EventHandler? BackClicked;

    public BreadcrumbView()
    {
        InitializeComponent();
    }

    public void SetPath(IList<FileNode> path, bool canGoBack)
    {
        // Clearing first means repeated calls replace the trail rather than append to it. For a
        // three-node path the panel ends up with five children: link, separator, link, separator,
        // current text.
        SegmentsPanel.Children.Clear();
        // This is set before the empty check, so the back button state applies even when only the
        // placeholder is shown.
        BackButton.IsEnabled = canGoBack;

        // A null or empty path is not an error; it shows a single placeholder and returns.
        if (path == null || path.Count == 0)
        {
            var placeholder = new TextBlock
            {
                Text = "No scan loaded",
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
            SegmentsPanel.Children.Add(placeholder);
            return;
        }

        for (int i = 0; i < path.Count; i++)
        {
            bool isLast = (i == path.Count - 1);
            var node = path[i];

            // Separator before every item except the first
            if (i > 0)
            {
                var sep = new TextBlock
                {
                    Text = " › ",
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                SegmentsPanel.Children.Add(sep);
            }

            if (isLast)
            {
                // Current location — plain accent text, no link behaviour
                var current = new TextBlock
                {
                    Text = node.Name,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                SegmentsPanel.Children.Add(current);
            }
            else
            {
                // Ancestor segment — hyperlink
                var capturedNode = node;
                var link = new TextBlock
                {
                    Text = node.Name,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The handler passes this segment's node, so the owner receives the ancestor that
                // was clicked and not the current node.
                link.MouseLeftButtonUp += (_, __) => SegmentClicked?.Invoke(this, capturedNode);
                // Both hover handlers look up their brushes when the event fires, and leaving
                // restores TextBrush.
                link.MouseEnter += (_, __) => link.Foreground = (System.Windows.Media.Brush)FindResource("AccentHoverBrush");
                link.MouseLeave += (_, __) => link.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
                SegmentsPanel.Children.Add(link);
            }
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackClicked?.Invoke(this, EventArgs.Empty);
    }
}
