using System.Collections.ObjectModel;
using System.Globalization;
using TalviDex;
using Markdly.Services;

namespace Markdly.ViewModels;

/// <summary>
/// Cloud-library browser: lists the cloud documents, and opens one by fetching its body on demand.
/// The dialog in <c>src/Markdly/Ui/Dialogs/CloudLibraryDialog.cs</c> binds here and only hosts the widget.
/// <b>Threading</b>: every method may run on the GTK UI thread or a background thread; property
/// changes and the <see cref="OpenRequested"/> / <see cref="SignInRequested"/> events are raised
/// through <c>UiDispatcher</c>.
/// </summary>
public sealed class CloudLibraryViewModel : ViewModelBase
{
    private readonly CloudLibraryService cloud;
    private readonly CloudLibraryIndex index;
    private bool _isBusy;
    private bool _isEmpty;

    /// <summary>Empty-state copy when signed in but the library has no documents.</summary>
    public const string EmptyStateMessage =
        "Documents you add to the cloud show up here, on every platform.";

    private string _status = "Loading your documents…";

    public ObservableCollection<CloudLibraryRow> Documents { get; } = new();

    public CloudLibraryViewModel(CloudLibraryService cloud, CloudLibraryIndex index)
    {
        this.cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        this.index = index ?? throw new ArgumentNullException(nameof(index));
    }

    /// <summary>
    /// A document was re-opened from the cloud: the assembling window seeds a fresh untitled tab
    /// with this body and version.
    /// </summary>
    public event Action<CloudDocument>? OpenRequested;

    /// <summary>Sign in before browsing.</summary>
    public event Action? SignInRequested;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    /// <summary>True when the list is signed in and genuinely empty (not merely loading/failed).</summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetField(ref _isEmpty, value);
    }

    /// <summary>
    /// Lists the cloud library, newest first. Tombstones are filtered out, and the local index is
    /// pruned to the documents that still exist. Failures show as a status; a signed-out browse
    /// prompts sign-in.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default) => await RunAsync(async () =>
    {
        // Fetches at most 500 documents in one page. A larger library can come back with
        // MayBeTruncated set, and then the prune below is skipped.
        CloudLibraryPage page = await cloud.ListAsync(500, null, ct).ConfigureAwait(false);
        // Deleted entries are dropped before sorting and before the prune, so a deleted document
        // also counts as missing for the index.
        List<CloudDocument> live = page.Documents
            .Where(d => !d.Deleted)
            .OrderByDescending(d => d.UpdatedAt)
            .ToList();

        // Prune only from a COMPLETE listing — under pagination a document's absence isn't proof
        // it's gone (it may sit on a page we didn't fetch). Truncated lists never drive a prune.
        if (!page.MayBeTruncated)
        {
            index.PruneMissing(live.Select(d => d.Id));
        }

        // The collection and the bound properties change only on the UI thread. Clearing and
        // refilling in one call means observers never see a half-built list.
        await UiDispatcher.InvokeAsync(() =>
        {
            Documents.Clear();
            foreach (CloudDocument doc in live)
            {
                Documents.Add(ToRow(doc));
            }

            IsEmpty = Documents.Count == 0;
            Status = Documents.Count switch
            {
                0 => EmptyStateMessage,
                1 => "1 document",
                _ => $"{Documents.Count} documents",
            };
        });
    }).ConfigureAwait(false);

    /// <summary>
    /// Opens a cloud document: fetches the full body (<see cref="CloudLibraryService.GetAsync"/>),
    /// then raises <see cref="OpenRequested"/> so the assembling window seeds a fresh untitled tab
    /// with that body and version.
    /// </summary>
    public async Task OpenAsync(CloudLibraryRow row, CancellationToken ct = default)
    {
        if (row is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The body is fetched on demand because rows keep only summary fields such as id,
            // title, version, hash and subtitle.
            CloudDocument doc = await cloud.GetAsync(row.DocId, ct).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() => OpenRequested?.Invoke(doc));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a cloud document. On success the document is dropped from the list and the local index.
    /// </summary>
    public async Task RemoveAsync(CloudLibraryRow row, CancellationToken ct = default)
    {
        if (row is null)
        {
            return;
        }

        // The row is removed only AFTER the server confirms — a failed delete must leave the
        // document visible so it can be retried.
        bool removed = false;
        await RunAsync(async () =>
        {
            await cloud.DeleteAsync(row.DocId, ct).ConfigureAwait(false);
            // The local index entry is dropped only after the server delete returned without
            // throwing. A failed delete keeps both the index entry and the row.
            index.RemoveByDocId(row.DocId);
            removed = true;
            await UiDispatcher.InvokeAsync(() =>
            {
                // Rows are matched by id with an ordinal comparison rather than by reference, so a
                // row from an older listing still finds its current entry. No match is tolerated,
                // for example when a reload already dropped it.
                CloudLibraryRow? match = Documents.FirstOrDefault(d =>
                    string.Equals(d.DocId, row.DocId, StringComparison.Ordinal));
                if (match is not null)
                {
                    Documents.Remove(match);
                }

                IsEmpty = Documents.Count == 0;
                Status = $"Removed {row.Title} from your cloud library.";
            });
        }).ConfigureAwait(false);

        // Runs after RunAsync has cleared IsBusy, so this overwrites the "Removed …" status set
        // inside the work. removed stays false when the delete threw, so a failure message is
        // never replaced by the empty state.
        if (removed && Documents.Count == 0)
        {
            // The last document is gone; show the empty state instead of the removal notice.
            await UiDispatcher.InvokeAsync(() => Status = EmptyStateMessage);
        }
    }

    // ── Internals ──────────────────────────────────────────────────────────

    // Human statuses for the typed failures; anything unexpected is logged and shown generically.
    private async Task RunAsync(Func<Task> work)
    {
        // A second call while one is in flight is dropped silently rather than queued. The check
        // runs before IsBusy is set on the UI thread, so two calls arriving together can both pass
        // it.
        if (IsBusy)
        {
            return;
        }

        await UiDispatcher.InvokeAsync(() => IsBusy = true);
        try
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (CloudSignedOutException ex)
            {
                // The status text and the sign-in prompt are raised in one UI-thread call, so the
                // message is in place before any sign-in UI reacts.
                await UiDispatcher.InvokeAsync(() =>
                {
                    Status = ex.Message;
                    SignInRequested?.Invoke();
                });
            }
            catch (CloudLibraryException ex)
            {
                await UiDispatcher.InvokeAsync(() => Status = ex.Message);
            }
            catch (OperationCanceledException)
            {
                // The window closed mid-load: nothing to show.
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "cloud", "Cloud library browser request failed.", ex);
                await UiDispatcher.InvokeAsync(() =>
                    Status = "Something went wrong with your cloud library. Please try again.");
            }
        }
        finally
        {
            // Runs on every path, including cancellation and unexpected exceptions, so the browser
            // never stays stuck busy after a failure.
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    private static CloudLibraryRow ToRow(CloudDocument doc)
    {
        List<string> details = new(3) { RelativeTime(doc.UpdatedAt) };
        // A size of zero or less is left out of the subtitle instead of showing "0 bytes".
        if (doc.SizeBytes > 0)
        {
            details.Add(FormatSize(doc.SizeBytes));
        }

        if (!string.IsNullOrWhiteSpace(doc.UpdatedByLabel))
        {
            details.Add(doc.UpdatedByLabel!);
        }

        // Subtitle: "Updated 5 minutes ago · 12 KB · <device label>" — only the facts present.
        return new CloudLibraryRow(
            doc.Id, doc.Title, doc.Version, doc.ContentSha256, string.Join(" · ", details));
    }

    // Friendly relative time ("Updated 5 minutes ago"), falling back to an absolute date past a
    // month. Bucket thresholds follow the usual minute/hour/day/week progression.
    internal static string RelativeTime(long epochMs, DateTimeOffset? nowOverride = null)
    {
        // A zero or negative timestamp is treated as unknown and gets a generic label instead of a
        // 1970 date.
        if (epochMs <= 0)
        {
            return "Updated recently";
        }

        DateTimeOffset updated = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);
        TimeSpan age = (nowOverride ?? DateTimeOffset.UtcNow) - updated;

        // A future timestamp from clock skew gives a negative age. It is clamped to "just now"
        // rather than shown as a negative count.
        if (age < TimeSpan.Zero)
        {
            return "Updated just now"; // clock skew
        }

        if (age < TimeSpan.FromMinutes(1))
        {
            return "Updated just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            // Truncates toward zero, so 59.9 minutes still reads "59 minutes ago".
            int minutes = (int)age.TotalMinutes;
            return $"Updated {minutes} minute{(minutes == 1 ? string.Empty : "s")} ago";
        }

        if (age < TimeSpan.FromHours(24))
        {
            int hours = (int)age.TotalHours;
            return $"Updated {hours} hour{(hours == 1 ? string.Empty : "s")} ago";
        }

        // Any age from 24 hours up to just under 48 hours reads "yesterday", whatever the calendar
        // day.
        if (age < TimeSpan.FromDays(2))
        {
            return "Updated yesterday";
        }

        if (age < TimeSpan.FromDays(30))
        {
            // Only 2 to 29 days reach here, so "days" is always plural.
            int days = (int)age.TotalDays;
            return $"Updated {days} days ago";
        }

        // Past 30 days the date is converted to local time and formatted in the current culture,
        // for example "3 Feb 2025" in an English locale.
        return "Updated " + updated.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    }

    // 1023 → "1023 bytes"; 12345 → "12.1 KB"; bytes past a meg → MB.
    internal static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} byte{(bytes == 1 ? string.Empty : "s")}";
        }

        if (bytes < 1024 * 1024)
        {
            // 12345 / 1024 = 12.06, shown as "12.1 KB". "0.#" drops a trailing zero, so 2048 gives
            // "2 KB".
            return $"{(bytes / 1024.0).ToString("0.#", CultureInfo.CurrentCulture)} KB";
        }

        // 1048576 and above shows as MB, for example 1572864 → "1.5 MB".
        return $"{(bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.CurrentCulture)} MB";
    }
}
