using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.ViewModels;

namespace Diskaroo.Tests;

/// <summary>The scan job through the view model the scan screen binds to, and the treemap laid out from its tree.</summary>
[Collection("app")]
public sealed class ScanTests
{
    /// <summary>
    /// Visible sizes add to 36,000 (1,000 + 30,000 + 5,000); with .cache's 70,000 the total is
    /// 106,000.
    /// </summary>
    private static string MadeUpTree()
    {
        var root = Directory.CreateTempSubdirectory("diskaroo-tree").FullName;
        Directory.CreateDirectory(Path.Combine(root, "photos", "2024"));
        File.WriteAllBytes(Path.Combine(root, "notes.txt"), new byte[1_000]);
        File.WriteAllBytes(Path.Combine(root, "photos", "a.jpg"), new byte[30_000]);
        File.WriteAllBytes(Path.Combine(root, "photos", "2024", "b.jpg"), new byte[5_000]);
        File.WriteAllBytes(Path.Combine(root, ".cache"), new byte[70_000]);
        return root;
    }

    private static ScanViewModel NewScan(AppSettings settings) =>
        new(settings, new AnalyticsService("<posthog-project-key>", "https://us.i.posthog.com"), () => false);

    [Fact]
    public async Task Scanning_a_folder_puts_the_summed_sizes_in_the_view_model()
    {
        var path = MadeUpTree();
        var vm = NewScan(AppSettings.Load());
        await vm.ScanPathAsync(path);

        var root = Assert.IsType<FileNode>(vm.ScanRoot);
        Assert.Same(root, vm.DisplayRoot);
        Assert.False(vm.IsScanning);
        // The hidden file stays out by default.
        Assert.Equal(36_000, root.SizeBytes);
        var photos = Assert.Single(root.Children, c => c.Name == "photos");
        Assert.Equal(FileKind.Directory, photos.Kind);
        // 35,000 is a.jpg's 30,000 plus b.jpg's 5,000 in the 2024 subfolder.
        Assert.Equal(35_000, photos.SizeBytes);
        // The latest scan comes first in the recent list.
        Assert.Equal(path, vm.Settings.RecentScans[0].Path);

        vm.DrillInto(photos);
        Assert.Same(photos, vm.DisplayRoot);
        Assert.Equal([root, photos], vm.BreadcrumbPath());
        vm.Up();
        Assert.Same(root, vm.DisplayRoot);
    }

    [Fact]
    public async Task Hidden_files_count_when_the_setting_shows_them()
    {
        var settings = AppSettings.Load();
        settings.ShowHiddenFiles = true;
        var vm = NewScan(settings);
        await vm.ScanPathAsync(MadeUpTree());
        Assert.Equal(106_000, vm.ScanRoot!.SizeBytes);
    }

    [Fact]
    public async Task A_link_to_a_folder_below_the_depth_limit_counts_as_the_link()
    {
        var settings = AppSettings.Load();
        settings.MaxScanDepth = 1;
        var root = Directory.CreateTempSubdirectory("diskaroo-loop").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "a")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[1_000_000]);
        // The link points back at its own folder, a loop.
        Directory.CreateSymbolicLink(Path.Combine(folder, "self"), ".");
        var vm = NewScan(settings);
        await vm.ScanPathAsync(root);
        // The loop is not followed and adds nothing: the total is just big.bin.
        Assert.Equal(1_000_000, vm.ScanRoot!.SizeBytes);
    }

    [Fact]
    public async Task Treemap_tiles_of_the_top_level_fill_the_area_in_proportion_to_size()
    {
        var vm = NewScan(AppSettings.Load());
        await vm.ScanPathAsync(MadeUpTree());
        var root = vm.ScanRoot!;

        // The 800 by 600 box leaves a one-pixel border, so tiles fill 798 by 598 = 477,204.
        var tiles = TreemapLayout.LayoutTreemap(root, new TreemapBox(0, 0, 800, 600), 1, false, null);

        var top = tiles.Where(t => t.Depth == 1).ToList();
        // Children of zero size get no tile.
        Assert.Equal(root.Children.Count(c => c.SizeBytes > 0), top.Count);
        var inner = 798.0 * 598.0;
        Assert.Equal(inner, top.Sum(t => t.Rect.Width * t.Rect.Height), 3);
        foreach (var t in top)
        {
            Assert.InRange(t.Rect.X, 1, 799);
            // The small margin above 799 allows for rounding in the summed positions.
            Assert.InRange(t.Rect.Right, 1, 799.0001);
            Assert.InRange(t.Rect.Bottom, 1, 599.0001);
            // Each tile's area share matches its size share: photos at 35,000 of 36,000 bytes gets
            // about 463,948 of the 477,204.
            Assert.Equal((double)t.Node.SizeBytes / root.SizeBytes, t.Rect.Width * t.Rect.Height / inner, 3);
        }
    }
}
