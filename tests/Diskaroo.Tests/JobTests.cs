using Diskaroo.Models;
using Diskaroo.Onboarding;
using Diskaroo.Services;
using Diskaroo.ViewModels;
using TaldaTo;
using TalviDex;

namespace Diskaroo.Tests;

/// <summary>The duplicates, Collector and settings jobs through the view models the GTK screens bind to, on a
/// made-up tree in a fresh home (XDG_DATA_HOME, so the Trash is the temp home's).</summary>
[Collection("app")]
public sealed class JobTests(StandInServer server)
{
    /// <summary>
    /// Byte i is (i * 7) mod 256, so byte 40 is 24; the pattern is not symmetric, so the reversed
    /// array has the same size but other content.
    /// </summary>
    private static readonly byte[] Photo = Enumerable.Range(0, 90_000).Select(i => (byte)(i * 7)).ToArray();

    private static async Task<ScanViewModel> ScannedAsync(AppSettings settings, Action<string> fill)
    {
        // Dispatched actions run inline on the calling thread, so the scan needs no GLib main
        // loop.
        UiDispatcher.Initialize(action => action());
        var root = Directory.CreateTempSubdirectory("diskaroo-jobs").FullName;
        fill(root);
        var vm = new ScanViewModel(settings, new AnalyticsService("<posthog-project-key>", "https://us.i.posthog.com"), () => false);
        await vm.ScanPathAsync(root);
        return vm;
    }

    /// <summary>
    /// XDG_DATA_HOME must already be set by UseFreshHome; if it is not, the null makes Path.Combine
    /// throw.
    /// </summary>
    private static string Trash => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash", "files");

    [Fact]
    public async Task Duplicates_are_found_by_content_and_their_extras_land_in_the_trash()
    {
        server.UseFreshHome();
        var settings = AppSettings.Load();
        var scan = await ScannedAsync(settings, root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "backup"));
            File.WriteAllBytes(Path.Combine(root, "a.jpg"), Photo);
            File.WriteAllBytes(Path.Combine(root, "backup", "a-copy.jpg"), Photo);
            // Same size, other content: not a duplicate.
            File.WriteAllBytes(Path.Combine(root, "b.jpg"), Photo.Reverse().ToArray());
        });
        // The duplicates job starts from the scanned tree, not from the folder on disk.
        var vm = new DuplicatesViewModel(scan.ScanRoot!, settings);
        await vm.RunAsync();

        // Only a.jpg and its copy match; b.jpg has the same size but is left out.
        var group = Assert.Single(vm.Groups);
        Assert.Equal(2, group.Files.Count);
        Assert.DoesNotContain(group.Files, f => f.Path.EndsWith("b.jpg"));
        // One file of the group is kept and the other is the single extra.
        var extra = Assert.Single(group.Extras).Path;

        await vm.TrashGroupExtrasAsync(group);
        Assert.False(File.Exists(extra));
        // The trashed file keeps its name under Trash/files and its bytes are unchanged.
        Assert.Equal(Photo, File.ReadAllBytes(Path.Combine(Trash, Path.GetFileName(extra))));
    }

    [Fact]
    public async Task Trashing_one_set_under_different_names_only_keeps_the_other_sets()
    {
        server.UseFreshHome();
        var settings = AppSettings.Load();
        var scan = await ScannedAsync(settings, root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "backup"));
            File.WriteAllBytes(Path.Combine(root, "a.jpg"), Photo);
            File.WriteAllBytes(Path.Combine(root, "backup", "a-copy.jpg"), Photo);
            File.WriteAllBytes(Path.Combine(root, "b.jpg"), Photo.Reverse().ToArray());
            File.WriteAllBytes(Path.Combine(root, "backup", "b-copy.jpg"), Photo.Reverse().ToArray());
        });
        // Both pairs differ in name, so each still forms a group under this filter.
        var vm = new DuplicatesViewModel(scan.ScanRoot!, settings) { DifferentNameOnly = true };
        await vm.RunAsync();
        Assert.Equal(2, vm.Groups.Count);

        await vm.TrashGroupExtrasAsync(vm.Groups[0]);
        // Trashing the first group's extras removes that group and leaves only the other.
        Assert.Single(vm.Groups);
    }

    [Fact]
    public async Task The_duplicates_tab_leaves_its_placeholder_when_the_cleared_root_comes_back()
    {
        server.UseFreshHome();
        var settings = AppSettings.Load();
        var scan = await ScannedAsync(settings, root => File.WriteAllBytes(Path.Combine(root, "a.jpg"), Photo));
        // From here on, dispatched work waits for the GTK main loop that the application runs
        // below.
        UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var app = global::Gtk.Application.New("dev.lanvabex.diskaroo", Gio.ApplicationFlags.NonUnique);
        string? shown = null;
        app.OnActivate += (_, _) =>
        {
            var view = new Diskaroo.Gtk.DuplicatesView(settings);
            view.SetActive(true);
            // The root is set, cleared and set again; the label must not still show the
            // placeholder afterwards.
            view.SetScanRoot(scan.ScanRoot);
            view.SetScanRoot(null);
            view.SetScanRoot(scan.ScanRoot);
            // The label is looked for two levels down: the first child of the view's first child.
            shown = (view.GetFirstChild()?.GetFirstChild() as global::Gtk.Label)?.GetText();
            app.Quit();
        };
        app.RunWithSynchronizationContext(null);

        Assert.NotEqual("Scan a volume or folder, then switch here to find duplicates.", shown);
    }

    [Fact]
    public async Task Collector_removal_moves_the_items_to_the_trash_and_counts_the_bytes_saved()
    {
        server.UseFreshHome();
        var vm = await ScannedAsync(AppSettings.Load(), root =>
        {
            // After removal the root holds only keep.txt: 1,000 of the 401,000 bytes.
            File.WriteAllBytes(Path.Combine(root, "big.iso"), new byte[400_000]);
            File.WriteAllBytes(Path.Combine(root, "keep.txt"), new byte[1_000]);
        });
        var big = vm.ScanRoot!.Children.Single(c => c.Name == "big.iso");
        vm.AddToCollector(big, "test");

        await vm.PerformCollectorRemovalAsync(RemovalMode.MoveToTrash);

        Assert.Equal(0, vm.Collector.Count);
        Assert.False(File.Exists(big.Path));
        Assert.True(File.Exists(Path.Combine(Trash, "big.iso")));
        Assert.Equal(1_000, vm.ScanRoot!.SizeBytes);
        // The one folder counted is the scan root itself, next to keep.txt.
        Assert.StartsWith("1 files · 1 folders", vm.StatusText);
        // A fresh Load reads the saved total, so the 400,000 freed bytes have been written to
        // disk.
        Assert.Equal(400_000UL, AppSettings.Load().TotalBytesFreed);
    }

    [Fact]
    public async Task Scanning_settings_saved_by_the_settings_screen_apply_at_the_next_start()
    {
        server.UseFreshHome();
        var before = AppSettings.Load();
        before.ShowHiddenFiles = true;
        // Depth 1 lists a but not what lies below b, so deep.bin is left out.
        before.MaxScanDepth = 1;
        before.Save();

        // The settings are loaded again, as a new start would load them, not reused from before.
        var vm = await ScannedAsync(AppSettings.Load(), root =>
        {
            File.WriteAllBytes(Path.Combine(root, ".hidden"), new byte[2_000]);
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllBytes(Path.Combine(root, "a", "b", "deep.bin"), new byte[5_000]);
        });

        Assert.True(vm.Settings.ShowHiddenFiles);
        Assert.Contains(vm.ScanRoot!.Children, c => c.Name == ".hidden");
        Assert.Empty(vm.ScanRoot.Children.Single(c => c.Name == "a").Children.SelectMany(c => c.Children));
    }

    [Theory]
    [InlineData(LaunchRoute.App, DiskarooSurface.App)]
    [InlineData(LaunchRoute.TrialChooser, DiskarooSurface.Gift)]
    [InlineData(LaunchRoute.Hold, DiskarooSurface.Hold)]
    [InlineData(LaunchRoute.SignIn, DiskarooSurface.Hold)]
    public void Only_the_app_and_the_money_surface_leave_the_hold(LaunchRoute route, DiskarooSurface surface) =>
        Assert.Equal(surface, DiskarooAccess.SurfaceFor(route));
}
