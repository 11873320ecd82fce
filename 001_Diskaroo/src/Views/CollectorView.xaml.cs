/*
 * Gathers files and folders into a strip of removable chips and sends them all to the Recycle Bin
 * together. Items arrive from a FileNode through AddItem, or from a path through AddPath, which
 * dropped files use. Both skip a path already present, compared without regard to case. _items is
 * the only state: every change is followed by Refresh, which rebuilds the panel and the count and
 * total labels from it. The trash button asks for confirmation and calls TrashService. It then
 * shows a banner for four seconds, raises BytesFreed and empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

public partial class CollectorView : UserControl
{
    /// <summary>
    /// Holds one chip's values, all fixed at construction, so later changes on disk are not
    /// reflected until the chip is removed and added again.
    /// </summary>
    public class CollectorChipViewModel
    {
        public string Path { get; }
        public string DisplayName { get; }
        public long SizeBytes { get; }
        public string SizeLabel { get; }
        public string IconGlyph { get; }

        public CollectorChipViewModel(string path, string name, long sizeBytes)
        {
            Path = path;
            DisplayName = name;
            SizeBytes = sizeBytes;
            SizeLabel = SizeFormatter.Format(sizeBytes);
            // The glyph is chosen by whether the path is a directory at the moment the chip is
            // created.
            IconGlyph = Directory.Exists(path) ? "\uE8B7" : "\uE8A5";
        }
    }

    private readonly List<CollectorChipViewModel> _items = new();
    /// <summary>
    /// Kept so that a later banner can stop the earlier timer before starting its own.
    /// </summary>
    private DispatcherTimer? _bannerTimer;

    /// <summary>
    /// Carries the byte count returned by TrashService after a confirmed move.
    /// </summary>
    public event EventHandler<long>? BytesFreed;

    public CollectorView()
    {
        InitializeComponent();
    }

    public void AddItem(FileNode node)
    {
        if (node == null) return;
        // Paths are compared ignoring case, so C:\Temp\a.txt and c:\temp\A.TXT count as one item.
        if (_items.Any(c => string.Equals(c.Path, node.Path, StringComparison.OrdinalIgnoreCase))) return;
        // The size comes from the node, so no disk access happens here.
        _items.Add(new CollectorChipViewModel(node.Path, node.Name, node.SizeBytes));
        Refresh();
    }

    public void AddPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (_items.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase))) return;

        // A file is checked before a directory, and a path that is neither returns without a
        // refresh. Any exception while reading it leaves the list unchanged.
        try
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                _items.Add(new CollectorChipViewModel(path, info.Name, info.Length));
            }
            else if (Directory.Exists(path))
            {
                var info = new DirectoryInfo(path);
                // The folder size comes from a full recursive walk that runs on the calling
                // thread.
                _items.Add(new CollectorChipViewModel(path, info.Name, DirectorySize(path)));
            }
            else return;
            Refresh();
        }
        catch (Exception)
        {
        }
    }

    public void Clear()
    {
        _items.Clear();
        Refresh();
    }

    private void Refresh()
    {
        // All chips are rebuilt on each refresh. The template is found by the chip type's
        // DataTemplateKey, and FindResource throws if no such template is found.
        ChipsPanel.Children.Clear();
        foreach (var vm in _items)
        {
            ChipsPanel.Children.Add(new ContentPresenter
            {
                Content = vm,
                ContentTemplate = (DataTemplate)FindResource(new DataTemplateKey(typeof(CollectorChipViewModel))),
            });
        }

        int count = _items.Count;
        TrashButton.IsEnabled = count > 0;
        EmptyHint.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (count > 0)
        {
            CountBadge.Visibility = Visibility.Visible;
            CountLabel.Text = count.ToString();
            // The sizes are summed before formatting, so chips of 1,000 and 2,048 bytes give
            // 3,048.
            long totalBytes = _items.Sum(i => i.SizeBytes);
            TotalLabel.Text = SizeFormatter.Format(totalBytes);
        }
        else
        {
            CountBadge.Visibility = Visibility.Collapsed;
            TotalLabel.Text = "";
        }
    }

    private void UserControl_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            // This is a red tint with alpha 34 out of 255, so the strip stays mostly see-through
            // while a file drag is over it.
            StripBorder.Background = new SolidColorBrush(Color.FromArgb(34, 239, 68, 68));
            StripBorder.BorderBrush = (Brush)FindResource("AccentBrush");
            StripBorder.BorderThickness = new Thickness(1.5);
            e.Handled = true;
        }
    }

    private void UserControl_DragLeave(object sender, DragEventArgs e)
    {
        StripBorder.Background = new SolidColorBrush(Colors.Transparent);
        StripBorder.BorderThickness = new Thickness(0);
    }

    private void UserControl_DragOver(object sender, DragEventArgs e)
    {
        // Setting the effect on every move means drags that carry no files show the no-drop
        // cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        StripBorder.Background = new SolidColorBrush(Colors.Transparent);
        StripBorder.BorderThickness = new Thickness(0);

        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // Each path goes through AddPath, so duplicates and paths that no longer exist are
        // dropped.
        foreach (var p in paths)
        {
            AddPath(p);
        }
    }

    private void RemoveChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not CollectorChipViewModel vm) return;

        // Chips are removed by matching path, ignoring case, not by object identity.
        _items.RemoveAll(c => string.Equals(c.Path, vm.Path, StringComparison.OrdinalIgnoreCase));
        Refresh();
    }

    private void TrashButton_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;

        var confirm = MessageBox.Show(
            $"Move {_items.Count} item(s) to the Recycle Bin?",
            "Diskaroo",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        long freed;
        try
        {
            // If this throws, the list is left intact and the method returns, so the user can try
            // again.
            freed = TrashService.MoveToRecycleBin(_items.Select(i => i.Path));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Trash failed: {ex.Message}", "Diskaroo", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        ShowFreedBanner(freed);
        BytesFreed?.Invoke(this, freed);

        // The list is cleared only after a move that did not throw.
        _items.Clear();
        Refresh();
    }

    private void ShowFreedBanner(long bytes)
    {
        FreedLabel.Text = $"Freed {SizeFormatter.Format(bytes)}";
        FreedBanner.Visibility = Visibility.Visible;

        // A new timer is made on each call. Stopping the old one keeps its tick from hiding the
        // newer banner early.
        _bannerTimer?.Stop();
        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _bannerTimer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer fire only once.
            _bannerTimer?.Stop();
            FreedBanner.Visibility = Visibility.Collapsed;
        };
        _bannerTimer.Start();
    }

    private static long DirectorySize(string path)
    {
        try
        {
            long total = 0;
            // Unreadable subfolders are skipped, so one protected folder does not end the walk.
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = 0 };
            foreach (var f in Directory.EnumerateFiles(path, "*", options))
            {
                // A file that cannot be read adds nothing. A failure of the whole walk returns 0.
                try { total += new FileInfo(f).Length; } catch { }
            }
            return total;
        }
        catch { return 0; }
    }
}
