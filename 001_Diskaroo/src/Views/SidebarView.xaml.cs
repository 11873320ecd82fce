/*
 * Builds three clickable lists when the control loads: drives that report ready, standard user
 * folders that exist on disk, and recent scans read from the app settings. Clicking a row raises
 * PathSelected with that row's path and then clears the selection. Setting ActivePath marks every
 * row in all three lists whose path matches, ignoring case. All row types implement ISidebarRow,
 * so the highlight pass can walk the lists without knowing which kind each one holds.
 * RefreshRecents is public so the host can rebuild the recent list again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Diskaroo.Models;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// Volumes list, common folders, and recent scans.
/// All three lists are read fresh each time the view loads, so they
/// reflect the current machine state.
/// </summary>
public partial class SidebarView : UserControl
{
    /// <summary>
    /// Carries the clicked row's path; the sidebar leaves it to the subscriber to decide what to do
    /// with it.
    /// </summary>
    public event EventHandler<string>? PathSelected;

    private string? _activePath;
    public string? ActivePath
    {
        get => _activePath;
        // The highlight pass runs at once; RefreshRecents runs it again after it rebuilds the
        // recent rows, since new rows start inactive.
        set { _activePath = value; RefreshActiveHighlight(); }
    }

    /// <summary>
    /// Null when Application.Current is not an App; callers then skip anything that needs settings.
    /// </summary>
    private AppSettings? SettingsSafe =>
        Application.Current is App app ? app.Settings : null;

    public SidebarView()
    {
        InitializeComponent();
        // Filling the lists on Loaded instead of here means every load reads drives, folders and
        // recents again.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadVolumes();
        LoadBookmarks();
        RefreshRecents();
    }

    public void RefreshRecents()
    {
        // Cleared before the checks, so a missing settings object or an empty history leaves no
        // stale rows behind.
        RecentList.ItemsSource = null;
        var settings = SettingsSafe;
        if (settings is null) return;

        if (settings.RecentScans.Count == 0)
        {
            // Returns with ItemsSource still null, so the highlight pass skips this list.
            NoRecentHint.Visibility = Visibility.Visible;
            return;
        }
        NoRecentHint.Visibility = Visibility.Collapsed;

        var rows = settings.RecentScans
            .Select(r => new RecentRow(r))
            .ToList();
        RecentList.ItemsSource = rows;
        RefreshActiveHighlight();
    }

    // ---------- Volumes ----------

    private void LoadVolumes()
    {
        var rows = new List<VolumeRow>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // A drive that is not ready, such as an empty removable drive, is left out.
                // IsReady and the row's size queries may throw, which the catch below absorbs.
                if (!drive.IsReady) continue;
                rows.Add(new VolumeRow(drive));
            }
            catch
            {
                // Network drives that time out etc. — just skip them.
            }
        }
        VolumesList.ItemsSource = rows;
    }

    // ---------- Common folders ----------

    private void LoadBookmarks()
    {
        var rows = new List<BookmarkRow>
        {
            new("Desktop", "\uE8A9", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            new("Documents", "\uE8A5", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            new("Downloads", "\uE896", GetDownloadsFolder()),
            new("Pictures", "\uEB9F", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            new("Videos", "\uE714", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            new("Music", "\uE8D6", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            // AppData is a hidden folder a user will never see in Explorer
            // by default — the thing disk-scanning users most want to reach.
            new("AppData", "\uE713", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
        };
        // GetFolderPath returns an empty string when a folder is not defined, so empty paths and
        // paths missing on disk are both dropped before binding.
        rows.RemoveAll(r => string.IsNullOrEmpty(r.Path) || !Directory.Exists(r.Path));
        BookmarksList.ItemsSource = rows;
    }

    private static string GetDownloadsFolder() => AppPaths.GetDownloadsDirectoryOrEmpty();

    // ---------- Rows ----------

    private void VolumesList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Reads the selection on mouse-up. Clearing it afterwards means a second click on the same
        // row still finds a SelectedItem and raises the event again.
        if (VolumesList.SelectedItem is not VolumeRow row) return;
        PathSelected?.Invoke(this, row.Path);
        VolumesList.SelectedItem = null; // allow re-selecting the same item later
    }

    private void BookmarksList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (BookmarksList.SelectedItem is not BookmarkRow row) return;
        PathSelected?.Invoke(this, row.Path);
        BookmarksList.SelectedItem = null;
    }

    private void RecentList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (RecentList.SelectedItem is not RecentRow row) return;
        PathSelected?.Invoke(this, row.Path);
        RecentList.SelectedItem = null;
    }

    private void RefreshActiveHighlight()
    {
        foreach (var lb in new[] { VolumesList, BookmarksList, RecentList })
        {
            // Lists of any row class match here because IEnumerable is covariant; a null
            // ItemsSource does not match and is skipped.
            if (lb.ItemsSource is not IEnumerable<ISidebarRow> rows) continue;
            foreach (var row in rows)
                row.IsActive = _activePath != null &&
                               string.Equals(row.Path, _activePath, StringComparison.OrdinalIgnoreCase);
            // The rows do not raise change notifications, so the list is told to re-read its items
            // to show the new IsActive values.
            lb.Items.Refresh();
        }
    }

    // ---------- Row view models ----------

    public interface ISidebarRow { string Path { get; } bool IsActive { get; set; } }

    public class VolumeRow : ISidebarRow
    {
        public string Path { get; }
        public string Name { get; }
        public string Subtitle { get; }
        public bool IsActive { get; set; }
        public double UsedFraction { get; }
        /// <summary>
        /// The used fraction is scaled onto 120 and clamped between 2 and 120: 0.5 gives 60, 0.001
        /// gives 0.12 and is raised to 2.
        /// </summary>
        public double UsedBarWidth => Math.Max(2, Math.Min(120, UsedFraction * 120));

        public VolumeRow(DriveInfo drive)
        {
            Path = drive.RootDirectory.FullName;
            var label = drive.VolumeLabel;
            // A drive named "D:\" with label "Data" shows as "D:  Data"; with no label it shows as
            // "D:".
            Name = string.IsNullOrEmpty(label) ? drive.Name.TrimEnd('\\') : $"{drive.Name.TrimEnd('\\')}  {label}";
            try
            {
                // The size reads sit in a try; if they fail, the row keeps a zero fraction and an
                // empty subtitle.
                var used = drive.TotalSize - drive.TotalFreeSpace;
                UsedFraction = drive.TotalSize > 0 ? (double)used / drive.TotalSize : 0;
                Subtitle = $"{SizeFormatter.Format(used)} of {SizeFormatter.Format(drive.TotalSize)}";
            }
            catch
            {
                UsedFraction = 0;
                Subtitle = "";
            }
        }
    }

    public class BookmarkRow : ISidebarRow
    {
        public string Path { get; }
        public string Name { get; }
        public string Icon { get; }
        public bool IsActive { get; set; }

        public BookmarkRow(string name, string icon, string path)
        {
            Name = name;
            Icon = icon;
            // A null path becomes empty, so the RemoveAll filter drops the row.
            Path = path ?? "";
        }
    }

    public class RecentRow : ISidebarRow
    {
        public string Path { get; }
        public string Name { get; }
        public string Subtitle { get; }
        public bool IsActive { get; set; }

        public RecentRow(RecentScan scan)
        {
            Path = scan.Path;
            // Falls back to the full path when the scan has no name.
            Name = string.IsNullOrEmpty(scan.Name) ? scan.Path : scan.Name;
            Subtitle = SizeFormatter.RelativeDate(scan.ScannedAt);
        }
    }
}
