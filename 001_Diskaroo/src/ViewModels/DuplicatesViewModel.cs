/*
 * Finds duplicate-file sets under a scanned tree, shows them filtered, and moves the extra copies
 * to Trash. DuplicatesViewModel keeps the full search result in _allGroups and rebuilds the
 * visible Groups rows from it whenever the category or different-name filters change, while a
 * change to the system-file filter starts a new search; every filter choice is saved to
 * AppSettings. Each DuplicateGroupRow holds its files as DuplicateFileRow items, with the first
 * marked as the kept copy. A trash run works on a pool thread, then prunes _allGroups, re-renders
 * and carries the kept flags over to the new rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Services.Scanning;
using Diskaroo.Utilities;

namespace Diskaroo.ViewModels;

public sealed class DuplicateFileRow : ViewModelBase
{
    private readonly FileNode _node;
    private bool _isKept;

    public DuplicateFileRow(FileNode node, bool isKept)
    {
        _node = node;
        _isKept = isKept;
        // The command captures this row's node, so it always reveals this row's path in the file
        // manager.
        RevealCommand = new RelayCommand(() => LinuxFileManager.Reveal(_node.Path));
    }

    public string Path => _node.Path;
    public string SizeText => _node.FormattedSize;

    /// <summary>
    /// True for the first file of a set (the copy that is kept when the
    /// extras are moved to Trash).
    /// </summary>
    public bool IsKept
    {
        get => _isKept;
        // Extras on the group row reads this flag at enumeration time, so toggling it changes
        // which copies the next trash run moves.
        set => SetField(ref _isKept, value);
    }

    public RelayCommand RevealCommand { get; }

    internal FileNode Node => _node;
}

public sealed class DuplicateGroupRow : ViewModelBase
{
    public DuplicateGroupRow(DuplicateGroup group)
    {
        Id = group.Id;
        SizeBytes = group.SizeBytes;
        IsDifferentNameMatch = group.IsDifferentNameMatch;
        // Only index 0 starts as kept, so the first file in the order the service returned is the
        // default survivor.
        Files = new ObservableCollection<DuplicateFileRow>(
            group.Files.Select((f, i) => new DuplicateFileRow(f, i == 0)));
    }

    public string Id { get; }
    public ObservableCollection<DuplicateFileRow> Files { get; }
    public long SizeBytes { get; }
    /// <summary>
    /// Every copy but one is counted: a 10 MB file with 3 copies gives 10 × 2 = 20 MB; Math.Max
    /// keeps a set of one or zero files at 0 rather than negative.
    /// </summary>
    public long BytesWasted => SizeBytes * Math.Max(0, Files.Count - 1);
    public bool IsDifferentNameMatch { get; }

    public string Header =>
        $"{Files.Count} copies · {SizeFormatter.Format(SizeBytes)} each · {SizeFormatter.Format(BytesWasted)} reclaimable";

    /// <summary>
    /// Lazily evaluated, so it reflects the current IsKept flags; the trash paths snapshot it with
    /// ToList before any work starts.
    /// </summary>
    public IEnumerable<DuplicateFileRow> Extras => Files.Where(f => !f.IsKept);

    internal DuplicateGroup ToDuplicateGroup() =>
        new(Id, SizeBytes, Files.Select(f => f.Node).ToList());
}

public sealed class DuplicateCategoryFilterRow : ViewModelBase
{
    private bool _isIncluded;

    public DuplicateCategoryFilterRow(FileCategory category, string label, bool isIncluded)
    {
        Category = category;
        Label = label;
        _isIncluded = isIncluded;
    }

    internal FileCategory Category { get; }
    public string Label { get; }

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            // The event fires only on a real change, so when SaveCategoryFilter re-checks rows,
            // those already checked raise nothing.
            if (SetField(ref _isIncluded, value))
                IsIncludedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? IsIncludedChanged;
}

public sealed class DuplicatesViewModel : ViewModelBase
{
    /// <summary>
    /// Sets the order and labels of the category checkboxes; its length is the "all selected" count
    /// that SaveCategoryFilter and SelectedCategories compare against.
    /// </summary>
    private static readonly (FileCategory Category, string Label)[] FilterCategories = new[]
    {
        (FileCategory.Image, "Photos"),
        (FileCategory.Video, "Videos"),
        (FileCategory.Audio, "Music"),
        (FileCategory.Document, "Documents"),
        (FileCategory.Code, "Code"),
        (FileCategory.Archive, "Archives"),
        (FileCategory.Application, "Apps"),
        (FileCategory.Other, "Other"),
    };

    private readonly FileNode _root;
    private readonly AppSettings _settings;
    private readonly ObservableCollection<DuplicateGroupRow> _groups = new();
    /// <summary>
    /// Identifies the current scan: a newer RunAsync replaces it, and older runs compare against it
    /// to discard their own results and leave the busy state alone.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while SaveCategoryFilter re-checks every row, so those toggles don't start another save
    /// and render from inside the save.
    /// </summary>
    private bool _suppressCategorySave;

    private bool _isBusy;
    private string _statusText = "Scanning for duplicates...";
    private bool _excludeSystemFiles;
    private bool _differentNameOnly;
    private IReadOnlyList<DuplicateGroup> _allGroups = Array.Empty<DuplicateGroup>();

    public DuplicatesViewModel(FileNode root, AppSettings settings)
    {
        _root = root;
        _settings = settings;
        // Seeded from settings without going through the setters, so construction neither saves
        // settings nor starts a scan.
        _excludeSystemFiles = _settings.DuplicateExcludeSystemFiles;
        _differentNameOnly = _settings.DuplicateDifferentNameOnly;
        BuildCategoryFilters();

        // Trash needs an idle view with at least one visible set; Cancel is only enabled while a
        // scan or trash run is busy.
        TrashExtrasCommand = new RelayCommand(TrashExtrasAsync, () => !_isBusy && _groups.Count > 0);
        CancelCommand = new RelayCommand(Cancel, () => _isBusy);
    }

    public ObservableCollection<DuplicateGroupRow> Groups => _groups;
    public ObservableCollection<DuplicateCategoryFilterRow> CategoryFilters { get; } = new();

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                TrashExtrasCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public bool ExcludeSystemFiles
    {
        get => _excludeSystemFiles;
        set
        {
            // An unchanged value returns early; otherwise the choice is saved and, since this
            // filter is applied inside the search, a full rescan starts without being awaited.
            if (!SetField(ref _excludeSystemFiles, value)) return;
            _settings.DuplicateExcludeSystemFiles = value;
            _settings.Save();
            RunAsync();
        }
    }

    public bool DifferentNameOnly
    {
        get => _differentNameOnly;
        set
        {
            if (!SetField(ref _differentNameOnly, value)) return;
            _settings.DuplicateDifferentNameOnly = value;
            _settings.Save();
            // Different-name filtering works on the cached results, so a re-render is enough and
            // no rescan is needed.
            RenderVisibleGroups();
        }
    }

    public RelayCommand TrashExtrasCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Raised after a trash run with a one-line summary and whether it was a failure.</summary>
    public event Action<string, bool>? TrashCompleted;

    public async Task RunAsync()
    {
        // Cancelling the previous token before replacing _cts makes an overlapping run stop and
        // drop its result instead of overwriting this one.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;

        var service = new DuplicateService();
        service.ProgressChanged += OnProgress;

        IsBusy = true;
        _groups.Clear();
        _allGroups = Array.Empty<DuplicateGroup>();
        TrashExtrasCommand.RaiseCanExecuteChanged();
        StatusText = "Scanning for duplicates...";

        try
        {
            // Only the system-file choice goes into the search; category and different-name
            // filters are applied afterwards to the cached result in RenderVisibleGroups.
            var filter = new DuplicateFilter(null, ExcludeSystemFiles);
            var groups = await service.FindDuplicatesAsync(_root, filter, cts.Token);
            // A run that was cancelled or superseded keeps its groups to itself, so a newer scan's
            // state isn't replaced.
            if (cts.IsCancellationRequested || !ReferenceEquals(_cts, cts)) return;

            _allGroups = groups;
            RenderVisibleGroups();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The filter above routes only this run's own cancellation here; any other exception,
            // including a cancellation from elsewhere, reaches the general handler below.
            if (ReferenceEquals(_cts, cts)) StatusText = "Cancelled.";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_cts, cts)) StatusText = $"Couldn't finish: {ex.Message}";
        }
        finally
        {
            service.ProgressChanged -= OnProgress;
            // Only the run still owning _cts clears busy, so a superseded run can't end a newer
            // scan's busy state.
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                IsBusy = false;
                TrashExtrasCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public void Cancel() => _cts?.Cancel();

    private void BuildCategoryFilters()
    {
        var included = _settings.DuplicateIncludedCategories;
        foreach (var (category, label) in FilterCategories)
        {
            // A null or empty saved list means every category, so with nothing saved every box
            // starts checked.
            var isIncluded = included is null || included.Count == 0 || included.Contains(category);
            var row = new DuplicateCategoryFilterRow(category, label, isIncluded);
            row.IsIncludedChanged += (_, _) =>
            {
                if (_suppressCategorySave) return;
                SaveCategoryFilter();
                RenderVisibleGroups();
            };
            CategoryFilters.Add(row);
        }
    }

    private void SaveCategoryFilter()
    {
        var selected = CategoryFilters.Where(f => f.IsIncluded).Select(f => f.Category).ToList();
        // At least one category must stay included; re-check everything if the
        // user tried to turn every category off.
        if (selected.Count == 0)
        {
            _suppressCategorySave = true;
            foreach (var row in CategoryFilters) row.IsIncluded = true;
            _suppressCategorySave = false;
            selected = FilterCategories.Select(f => f.Category).ToList();
        }

        // Saving null when every box is checked keeps "all" as the stored default: 8 of 8 checked
        // saves null, while 5 of 8 saves those five.
        _settings.DuplicateIncludedCategories =
            selected.Count == FilterCategories.Length ? null : selected;
        _settings.Save();
    }

    private IReadOnlySet<FileCategory>? SelectedCategories()
    {
        var selected = CategoryFilters.Where(f => f.IsIncluded).Select(f => f.Category).ToHashSet();
        // Null means no category filtering; an empty selection also maps to null, matching the
        // all-or-nothing rule in SaveCategoryFilter.
        return selected.Count == 0 || selected.Count == FilterCategories.Length ? null : selected;
    }

    private void RenderVisibleGroups()
    {
        IEnumerable<DuplicateGroup> visible = _allGroups;

        var categories = SelectedCategories();
        if (categories is not null)
            visible = visible.Where(g => g.Files.All(f => categories.Contains(f.Category)));
        if (DifferentNameOnly)
            visible = visible.Where(g => g.IsDifferentNameMatch);

        // Materialised once so the row build and the reclaimable sum below use the same list
        // without running the filters twice.
        var fresh = visible.ToList();
        _groups.Clear();
        foreach (var group in fresh)
            _groups.Add(new DuplicateGroupRow(group));

        // An empty search result and a result that the filters hide completely get different
        // messages.
        if (_allGroups.Count == 0)
            StatusText = "No duplicates found. Nice and tidy.";
        else if (_groups.Count == 0)
            StatusText = "No duplicates match the current filters.";
        else
        {
            var reclaimable = fresh.Sum(g => g.BytesWasted);
            StatusText = $"{_groups.Count:N0} duplicate sets · {SizeFormatter.Format(reclaimable)} reclaimable";
        }

        TrashExtrasCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only visible sets contribute, so copies in sets hidden by the filters are never moved.
    /// </summary>
    private Task TrashExtrasAsync() =>
        TrashRowsAsync(_groups.SelectMany(g => g.Extras).ToList());

    public Task TrashGroupExtrasAsync(DuplicateGroupRow group) =>
        TrashRowsAsync(group.Extras.ToList());

    private async Task TrashRowsAsync(IReadOnlyList<DuplicateFileRow> extras)
    {
        // A scan or another trash run already in progress makes this a no-op.
        if (IsBusy) return;

        try
        {
        // Trash on a thread-pool thread, then update the rows on the UI thread.
            IReadOnlyList<string> trashed;
            try
            {
        // Set inside the try so the outer finally clears it on every exit, including the
        // empty-list early return just below.
        IsBusy = true;
        if (extras.Count == 0)
        {
            StatusText = "Nothing to trash; every set already keeps one copy.";
            return;
        }

        var paths = extras.Select(e => e.Path).ToList();
        StatusText = $"Moving 0 of {paths.Count:N0} to Trash…";
        int latestDone = 0;
        int postInFlight = 0;
        trashed = await Task.Run(() => TrashService.TrashAll(paths,
            (done, _) =>
            {
                // The worker stores the latest count and posts a UI update only when none is
                // queued; the post clears the flag before reading the count, so later progress
                // queues a fresh post and the main loop isn't flooded.
                Volatile.Write(ref latestDone, done);
                // At most one post in flight.
                if (Interlocked.Exchange(ref postInFlight, 1) != 0) return;
                UiDispatcher.Post(() =>
                {
                    Interlocked.Exchange(ref postInFlight, 0);
                    // Skips the update if the run has already finished and cleared busy before
                    // this queued post ran.
                    if (IsBusy)
                        StatusText =
                            $"Moving {Volatile.Read(in latestDone):N0} of {paths.Count:N0} to Trash…";
                });
            }));

        // Paths are matched by exact ordinal comparison, with no case folding.
        var trashedSet = new HashSet<string>(trashed, StringComparer.Ordinal);

        await UiDispatcher.InvokeAsync(() =>
        {
            // When nothing moved, the cached sets and rows are left as they are and the result is
            // reported as a failure.
            if (trashedSet.Count == 0)
            {
                StatusText =
                    $"Couldn't move any of the {paths.Count:N0} copies to Trash. " +
                    "They may be system files or in locations your account can't modify, so nothing was changed.";
                TrashCompleted?.Invoke(StatusText, true);
                TrashExtrasCommand.RaiseCanExecuteChanged();
                return;
            }

            // Remember which copies were kept before the rows are rebuilt.
            var keptPaths = new HashSet<string>(_groups
                .SelectMany(g => g.Files)
                .Where(f => f.IsKept)
                .Select(f => f.Path), StringComparer.Ordinal);

            // Counts trashed files across all cached sets, including hidden ones: a 4 MB set of 3
            // with 2 trashed adds 8 MB and is dropped, since one file remains.
            long reclaimed = 0;
            var survivors = new List<DuplicateGroup>(_allGroups.Count);
            foreach (var group in _allGroups)
            {
                var remaining = group.Files.Where(f => !trashedSet.Contains(f.Path)).ToList();
                reclaimed += (group.Files.Count - remaining.Count) * group.SizeBytes;
                // A set needs two remaining files to still be a duplicate; with one or none left
                // it is dropped.
                if (remaining.Count >= 2)
                    survivors.Add(group with { Files = remaining });
            }

            _allGroups = survivors;
            RenderVisibleGroups();
            // Carry the kept copies over to the rebuilt rows.
            foreach (var row in _groups)
            foreach (var f in row.Files)
                f.IsKept = keptPaths.Contains(f.Path);

            if (reclaimed > 0)
            {
                // The running total of freed bytes is saved only when something was reclaimed.
                _settings.TotalBytesFreed += (ulong)reclaimed;
                _settings.Save();
            }

            // Partial success still updates the sets, but TrashCompleted reports it as a failure.
            var fullySucceeded = trashedSet.Count == paths.Count;
            StatusText = fullySucceeded
                ? $"Moved {trashedSet.Count:N0} extra copies to Trash · {SizeFormatter.Format(reclaimed)} reclaimed."
                : $"Moved {trashedSet.Count:N0} of {paths.Count:N0} to Trash " +
                  $"({SizeFormatter.Format(reclaimed)} reclaimed). " +
                  "The rest couldn't be moved; they may be system files or in locations your account can't modify.";
            TrashCompleted?.Invoke(StatusText, !fullySucceeded);
            TrashExtrasCommand.RaiseCanExecuteChanged();
        });
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged before the UI is told, and the message suggests a
                // re-scan because the cached sets may no longer match the disk.
                DiagnosticLogBuffer.Shared.Error("duplicates", "trash extras failed", ex);
                await UiDispatcher.InvokeAsync(() =>
                {
                    StatusText =
                        "Something went wrong moving the extra copies to Trash. " +
                        "Some may not have been moved — re-scan to see the current state.";
                    TrashCompleted?.Invoke(StatusText, true);
                    TrashExtrasCommand.RaiseCanExecuteChanged();
                });
            }
        }
        finally
        {
            // Busy is cleared on the UI thread after every outcome, which re-enables both
            // commands.
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Progress arrives off the UI thread and is marshalled through UiDispatcher; the
    /// content-comparison phase shows sets found, while other phases show a hashed-of-total count.
    /// </summary>
    private void OnProgress(object? sender, DuplicateScanProgress p) =>
        UiDispatcher.Post(() =>
        {
            // Trash (or a new scan) may have already reset the UI while a
            // queued progress post was still in flight.
            if (!IsBusy) return;
            if (p.Phase == DuplicateScanPhase.ComparingContents)
            {
                StatusText = p.GroupsFound > 0
                    ? $"Comparing file contents · {p.GroupsFound:N0} sets · {SizeFormatter.Format(p.BytesWasted)} reclaimable"
                    : "Comparing file contents...";
                return;
            }

            // With no examine total known yet, the generic scanning message is shown instead of a
            // 0/0 count.
            StatusText = p.FilesToExamine > 0
                ? $"Hashing {p.FilesExamined:N0}/{p.FilesToExamine:N0} · {p.GroupsFound:N0} sets · {SizeFormatter.Format(p.BytesWasted)} reclaimable"
                : "Scanning for duplicates...";
        });
}
