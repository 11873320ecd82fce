/*
 * Lists the largest files under a scanned tree in a grid. Calling SetRoot, SetFilter or
 * SetAppearance stores its value and rebuilds every row: the tree is walked depth-first, only
 * files are kept, a case-insensitive substring filter is applied, the result is sorted by size and
 * capped, and each file is wrapped in a FileRow. Selection, add-to-collector and trash only raise
 * events carrying the FileNode, so the host carries out the action. Revealing in Explorer and
 * copying the path happen here. Until SetRoot is called the grid stays empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// Flat list of the largest individual files found in the current scan, sorted descending
/// by size. Double-click reveals the file in Explorer. Right-click offers more actions.
/// </summary>
public partial class LargestFilesView : UserControl
{
    public event EventHandler<FileNode>? Selected;
    public event EventHandler<FileNode>? AddToCollectorRequested;
    public event EventHandler<FileNode>? TrashRequested;

    /// <summary>
    /// Never null, because SetFilter turns null into an empty string.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// Rows built before SetAppearance is first called use the dark palette.
    /// </summary>
    private bool _isDark = true;
    private FileNode? _root;
    private List<FileRow> _rows = new();

    public LargestFilesView()
    {
        InitializeComponent();
    }

    public void SetAppearance(bool isDark)
    {
        _isDark = isDark;
        Rebuild();
    }

    public void SetRoot(FileNode root)
    {
        _root = root;
        Rebuild();
    }

    public void SetFilter(string filter)
    {
        _filter = filter ?? "";
        Rebuild();
    }

    private void Rebuild()
    {
        // Clearing ItemsSource first drops the old list's binding before the freshly built list is
        // attached.
        _rows = BuildRows();
        FilesGrid.ItemsSource = null;
        FilesGrid.ItemsSource = _rows;
    }

    private List<FileRow> BuildRows()
    {
        if (_root is null) return new List<FileRow>();

        var leaves = _root.WalkDepthFirst().Where(n => n.Kind == FileKind.File).ToList();
        // The check uses the untrimmed filter, so a whitespace-only filter gets through, trims to
        // empty, and every file still matches.
        if (!string.IsNullOrEmpty(_filter))
        {
            var needle = _filter.Trim();
            // A null Extension counts as no match for that clause.
            leaves = leaves.Where(n =>
                n.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || (n.Extension?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || n.Path.Contains(needle, StringComparison.OrdinalIgnoreCase)
            ).ToList();
        }

        // The comparison runs from b to a to give descending order, so a 2 GB file comes before a
        // 5 MB file. List.Sort is not stable, so files of equal size may appear in any order.
        leaves.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));

        // Keep the visible set manageable; the bulk of value is in the top thousand files.
        const int maxRows = 1000;
        // Sorting happens before truncation, so the rows that are kept are the 1000 largest
        // matches.
        if (leaves.Count > maxRows) leaves = leaves.Take(maxRows).ToList();

        return leaves.Select(n => new FileRow(n, _isDark)).ToList();
    }

    private void FilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves SelectedItem as something other than a FileRow, so no
        // event is raised.
        if (FilesGrid.SelectedItem is FileRow row)
        {
            Selected?.Invoke(this, row.Node);
        }
    }

    private void FilesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FilesGrid.SelectedItem is FileRow row)
        {
            RevealInExplorer(row.Node.Path);
        }
    }

    private void ContextReveal_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is FileRow row)
        {
            RevealInExplorer(row.Node.Path);
        }
    }

    private void ContextAddToCollector_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is FileRow row)
        {
            AddToCollectorRequested?.Invoke(this, row.Node);
        }
    }

    private void ContextCopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is FileRow row)
        {
            // Clipboard failures are ignored, so the copy can fail without any message.
            try { Clipboard.SetText(row.Node.Path); } catch { }
        }
    }

    private void ContextTrash_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is FileRow row)
        {
            TrashRequested?.Invoke(this, row.Node);
        }
    }

    private static void RevealInExplorer(string path)
    {
        try
        {
            // The /select, switch opens the parent folder with the file highlighted. The path is
            // quoted so that spaces survive. Any failure to start Explorer is ignored.
            var startInfo = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }
        catch { }
    }

    /// <summary>
    /// Holds a per-row snapshot of display text and brushes taken at construction. SizeBytes and
    /// SizeLabel still read the node on each access.
    /// </summary>
    public class FileRow
    {
        public FileNode Node { get; }
        public string Name { get; }
        public long SizeBytes => Node.SizeBytes;
        public string SizeLabel => SizeFormatter.Format(Node.SizeBytes);
        public string TypeLabel { get; }
        public string CategoryLabel { get; }
        public Brush  CategoryBrush { get; }
        public string ModifiedLabel { get; }
        public string DirectoryLabel { get; }
        public string IconGlyph { get; }
        public Brush  IconBrush { get; }

        public FileRow(FileNode node, bool isDark)
        {
            Node = node;
            Name = node.Name;
            // A dot is added in front, so an extension of mp4 shows as .mp4. A missing extension
            // shows a dash.
            TypeLabel = string.IsNullOrEmpty(node.Extension) ? "—" : "." + node.Extension;
            CategoryLabel = node.Category.ToString();
            var category = TreemapColorPalette.ColorForCategory(node.Category, isDark);
            CategoryBrush = new SolidColorBrush(Color.FromArgb(category.A, category.R, category.G, category.B));
            // A null modification time shows a dash. Otherwise the time is converted to local time
            // before formatting.
            ModifiedLabel = node.ModifiedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";

            // GetDirectoryName returns null for a root path, which leaves the label empty.
            var dir = Path.GetDirectoryName(node.Path) ?? "";
            DirectoryLabel = AbbreviatePath(dir);

            (IconGlyph, var iconColor) = IconFor(node.Category);
            IconBrush = new SolidColorBrush(iconColor);
        }

        private static string AbbreviatePath(string path)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            {
                return "~" + path[home.Length..];
            }
            return path;
        }

        private static (string glyph, Color color) IconFor(FileCategory category)
        {
            // Any category not listed falls back to the same glyph as Document, coloured the same
            // grey as System.
            return category switch
            {
                FileCategory.Image       => ("\uEB9F", Color.FromRgb(0x3B, 0x82, 0xF6)),
                FileCategory.Video       => ("\uE714", Color.FromRgb(0xA8, 0x55, 0xF7)),
                FileCategory.Audio       => ("\uE8D6", Color.FromRgb(0xEC, 0x48, 0x99)),
                FileCategory.Document    => ("\uE8A5", Color.FromRgb(0xF5, 0x9E, 0x0B)),
                FileCategory.Code        => ("\uE943", Color.FromRgb(0x14, 0xB8, 0xA6)),
                FileCategory.Archive     => ("\uE7B8", Color.FromRgb(0x8B, 0x5C, 0xF6)),
                FileCategory.Application => ("\uE7C3", Color.FromRgb(0x6B, 0x7E, 0xFA)),
                FileCategory.System      => ("\uE713", Color.FromRgb(0x9C, 0xA3, 0xAF)),
                _                        => ("\uE8A5", Color.FromRgb(0x9C, 0xA3, 0xAF)),
            };
        }
    }
}
