using System.Windows;
using System.Windows.Controls;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// The duplicate finder (Pro) of the main window, as the GTK Duplicates page: it scans the shown folder for
/// byte-identical copies when it is first shown for that folder, lists each set as a
/// <see cref="DuplicateGroupCard"/>, and moves the copies a card hands over to the Recycle Bin.
/// </summary>
public sealed class DuplicatesView : UserControl
{
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
    private readonly Button _cancel = new() { Content = "Cancel", Padding = new Thickness(10, 4, 10, 4), Visibility = Visibility.Collapsed };
    private readonly StackPanel _groups = new();
    private FileNode? _root;
    private FileNode? _scannedRoot;
    private bool _isPro;
    private CancellationTokenSource? _cts;

    public DuplicatesView()
    {
        _cancel.Click += (_, _) => _cts?.Cancel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_cancel, Dock.Right);
        header.Children.Add(_cancel);
        header.Children.Add(_status);
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(new ScrollViewer { Content = _groups, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
        // Like the GTK page, the scan waits until the view is shown.
        IsVisibleChanged += (_, _) => EnsureScanned();
    }

    public void SetPro(bool isPro)
    {
        _isPro = isPro;
        EnsureScanned();
    }

    public void SetRoot(FileNode root)
    {
        _root = root;
        EnsureScanned();
    }

    private void EnsureScanned()
    {
        if (!_isPro)
        {
            _cts?.Cancel();
            _scannedRoot = null;
            _groups.Children.Clear();
            _status.Text = "Finding duplicate files is part of Diskaroo Pro.";
            return;
        }
        if (_root is null)
        {
            _status.Text = "Scan a volume or folder, then switch here to find duplicates.";
            return;
        }
        if (!IsVisible || ReferenceEquals(_scannedRoot, _root)) return;
        _ = ScanAsync(_root);
    }

    private async Task ScanAsync(FileNode root)
    {
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _scannedRoot = root;
        _groups.Children.Clear();
        _status.Text = "Scanning for duplicates...";
        _cancel.Visibility = Visibility.Visible;
        var settings = (Application.Current as App)?.Settings;
        try
        {
            var groups = await new DuplicateService().FindDuplicatesAsync(
                root, new DuplicateFilter(null, settings?.DuplicateExcludeSystemFiles ?? true), cts.Token);
            if (!ReferenceEquals(_cts, cts)) return;
            foreach (var group in groups) _groups.Children.Add(new DuplicateGroupCard(group, OnTrash));
            _status.Text = groups.Count == 0
                ? "No duplicates found. Nice and tidy."
                : $"{groups.Count:N0} duplicate sets · {SizeFormatter.Format(groups.Sum(g => g.BytesWasted))} reclaimable";
        }
        catch (OperationCanceledException)
        {
            if (!ReferenceEquals(_cts, cts)) return;
            _scannedRoot = null;
            _status.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_cts, cts)) _status.Text = $"Couldn't finish: {ex.Message}";
        }
        finally
        {
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                _cancel.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>Moves the copies to the Recycle Bin; the card goes once all of them have.</summary>
    private void OnTrash(DuplicateGroupCard card, IReadOnlyList<FileNode> files)
    {
        var results = TrashService.MoveToRecycleBinDetailed(files.Select(f => f.Path)).ToList();
        var freed = results.Where(r => r.Success).Sum(r => r.BytesFreed);
        var failed = results.Count(r => !r.Success);
        if (failed == 0) _groups.Children.Remove(card);
        _status.Text = failed == 0
            ? $"Moved {results.Count:N0} copies to the Recycle Bin · {SizeFormatter.Format(freed)} freed"
            : $"{failed:N0} of {results.Count:N0} copies couldn't be moved to the Recycle Bin.";
    }
}
