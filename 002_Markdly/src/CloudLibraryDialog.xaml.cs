/*
 * Loads the account's cloud documents through CloudLibraryService, turns them into newest-first
 * Row objects, and lets the user open or remove one. Every action runs through RunGuarded, which
 * logs unexpected exceptions and shows a generic message in place of a crash. LoadAsync,
 * OpenSelectedAsync and RemoveSelectedAsync each return early while the shared _busy flag is set,
 * so only one service call runs at a time, and SetBusy disables the controls meanwhile. One
 * cancellation source is shared by these calls; it is replaced by each reload and cancelled when
 * the window closes. Sign-in and purchase outcomes, the opened document and removed ids are left
 * in properties for the caller to read after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Markdly.Services;
using Markdly.Utilities;
using CloudResult = Markdly.Services.CloudLibraryService.Result<Markdly.Services.CloudLibraryService.CloudDocument>;
using CloudListResult = Markdly.Services.CloudLibraryService.Result<System.Collections.Generic.IReadOnlyList<Markdly.Services.CloudLibraryService.CloudDocument>>;
using CloudDeleteResult = Markdly.Services.CloudLibraryService.Result<Markdly.Services.CloudLibraryService.CloudDeletion>;

namespace Markdly;

/// <summary>
/// Modal browser for documents the account has in cloud storage. It does not
/// open anything on its own: the chosen document arrives through
/// <see cref="OpenedDocument"/> for the caller to open.
/// </summary>
public sealed partial class CloudLibraryDialog : Window
{
    /// <summary>
    /// Backing list for DocumentList, rebuilt in place by Bind and emptied by FailToLoad.
    /// </summary>
    private readonly List<Row> _rows = [];
    /// <summary>
    /// Shared by listing, fetching and deleting; LoadAsync replaces it, while open and remove reuse
    /// whatever is there or create one if it is null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Raised by SetBusy for the length of each service call; the async steps check it first, so a
    /// second click or refresh during a call is ignored.
    /// </summary>
    private bool _busy;

    public CloudLibraryDialog()
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        // Loading waits for Loaded so the named controls exist; RunGuarded keeps any exception
        // from escaping the async void chain.
        Loaded += (_, _) => RunGuarded(LoadAsync);
        Closed += (_, _) =>
        {
            // Cancels any list, fetch or delete still in flight once the window is gone; nulling
            // it lets a later ??= build a fresh source instead of reusing a disposed one.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        };
    }

    /// <summary>
    /// Set only when the user chose a document and the fetch came back whole.
    /// Callers open it exactly as they would a document off disk.
    /// </summary>
    public CloudLibraryService.CloudDocument? OpenedDocument { get; private set; }

    /// <summary>True when the browser was dismissed because there was nobody to do the syncing as.</summary>
    public bool SignInRequired { get; private set; }

    /// <summary>
    /// True when the account needs a purchase before the cloud library can be used.
    /// </summary>
    public bool PurchaseRequired { get; private set; }

    /// <summary>
    /// Ids the user removed from the cloud while this browser was open.
    /// </summary>
    public HashSet<string> RemovedDocIds { get; } = new(StringComparer.Ordinal);

    private async Task LoadAsync()
    {
        if (_busy) return;
        SetBusy(true);
        ShowStatus(null);
        EmptyStateLabel.Text = "Loading your cloud library…";
        EmptyStateLabel.Visibility = Visibility.Visible;
        DocumentList.Visibility = Visibility.Collapsed;

        // Each listing gets a fresh token, and any earlier source is cancelled and disposed first.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        CloudListResult result;
        try
        {
            result = await CloudLibraryService.ListAsync(ct: _cts.Token).ConfigureAwait(true);
        }
        finally
        {
            // Clearing busy in finally keeps the dialog usable even when ListAsync throws; that
            // exception then goes on to RunGuarded.
            SetBusy(false);
        }

        // Every failure case shows its message in the empty-state label where the list would be;
        // only NotSignedIn and NeedsPurchase also set a flag for the caller.
        switch (result)
        {
            case CloudListResult.Success ok:
                Bind(ok.Value);
                break;
            case CloudListResult.NotSignedIn:
                SignInRequired = true;
                FailToLoad(result.Message);
                break;
            case CloudListResult.NeedsPurchase:
                PurchaseRequired = true;
                FailToLoad(result.Message);
                break;
            case CloudListResult.NotFound:
                FailToLoad(result.Message);
                break;
            case CloudListResult.Conflict:
                FailToLoad(result.Message);
                break;
            case CloudListResult.Failed:
                FailToLoad(result.Message);
                break;
        }
    }

    private void Bind(IReadOnlyList<CloudLibraryService.CloudDocument> documents)
    {
        // Rows are rebuilt from scratch, newest UpdatedAt first.
        _rows.Clear();
        // Deleted documents are never listed.
        foreach (var doc in documents.Where(d => !d.Deleted).OrderByDescending(d => d.UpdatedAt))
            _rows.Add(new Row(doc));

        // The same List instance is handed back after being refilled; clearing ItemsSource first
        // makes the ListBox drop its old items and read the list again.
        DocumentList.ItemsSource = null;
        DocumentList.ItemsSource = _rows;
        // Selecting the first row further down raises SelectionChanged, which turns Open back on
        // when the dialog is idle.
        OpenButton.IsEnabled = false;

        if (_rows.Count == 0)
        {
            EmptyStateLabel.Text = "Documents you add to the cloud show up here, on every platform.";
            EmptyStateLabel.Visibility = Visibility.Visible;
            DocumentList.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyStateLabel.Visibility = Visibility.Collapsed;
        DocumentList.Visibility = Visibility.Visible;
        DocumentList.SelectedIndex = 0;
        DocumentList.Focus();
    }

    /// <summary>
    /// Shows the service message in place of an empty list and leaves nothing selectable to open.
    /// </summary>
    private void FailToLoad(string message)
    {
        _rows.Clear();
        DocumentList.ItemsSource = null;
        DocumentList.Visibility = Visibility.Collapsed;
        EmptyStateLabel.Text = message;
        EmptyStateLabel.Visibility = Visibility.Visible;
        OpenButton.IsEnabled = false;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RunGuarded(LoadAsync);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Mirrors the rule in SetBusy: Open is enabled only when idle and a Row is selected.
    /// </summary>
    private void DocumentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => OpenButton.IsEnabled = !_busy && DocumentList.SelectedItem is Row;

    private void DocumentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no row selected does nothing.
        if (DocumentList.SelectedItem is Row) RunGuarded(OpenSelectedAsync);
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e) => RunGuarded(OpenSelectedAsync);

    private void DocumentList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked visual element to its ListBoxItem container, so the row under the
        // pointer is selected before the context menu's Remove reads SelectedItem.
        var item = e.OriginalSource is DependencyObject origin
            ? ItemsControl.ContainerFromElement(DocumentList, origin) as ListBoxItem
            : null;
        if (item is null)
        {
            // A right-click outside any row is marked handled, which ends the event's routing
            // there.
            e.Handled = true;
            return;
        }

        item.IsSelected = true;
        item.Focus();
    }

    private async Task OpenSelectedAsync()
    {
        if (_busy) return;
        if (DocumentList.SelectedItem is not Row row) return;

        SetBusy(true);
        ShowStatus($"Opening {row.Title}…");
        // Created only if missing, for example after Closed nulled it, so an open shares the
        // listing's token.
        _cts ??= new CancellationTokenSource();
        CloudResult result;
        try
        {
            result = await CloudLibraryService.FetchAsync(row.Document.Id, _cts.Token)
                .ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }

        // On Success the document is stored and the dialog closes; every other case keeps it open
        // with the message in the status label.
        switch (result)
        {
            case CloudResult.Success ok:
                OpenedDocument = ok.Value;
                Close();
                break;
            case CloudResult.NotSignedIn:
                SignInRequired = true;
                ShowStatus(result.Message);
                break;
            case CloudResult.NeedsPurchase:
                PurchaseRequired = true;
                ShowStatus(result.Message);
                break;
            case CloudResult.NotFound:
                // It was removed elsewhere between the listing and the open.
                CloudLibraryIndex.Shared.RemoveByDocId(row.Document.Id);
                ShowStatus(result.Message);
                RunGuarded(LoadAsync);
                break;
            case CloudResult.Conflict:
                ShowStatus(result.Message);
                break;
            case CloudResult.Failed:
                ShowStatus(result.Message);
                break;
        }
    }

    private void RemoveFromCloud_Click(object sender, RoutedEventArgs e) => RunGuarded(RemoveSelectedAsync);

    /// <summary>
    /// Removes the selected document from cloud storage, never from disk. The
    /// confirmation spells out that the file on this computer stays put.
    /// </summary>
    private async Task RemoveSelectedAsync()
    {
        if (_busy) return;
        if (DocumentList.SelectedItem is not Row row) return;

        // Asks before going busy; choosing Keep returns with nothing changed.
        if (!MarkdlyDialog.Confirm(this,
                "Remove from Cloud",
                $"Remove “{row.Title}” from your cloud library? It will stop appearing on your other devices. Any copy saved on this computer stays where it is.",
                "Remove", "Keep"))
            return;

        SetBusy(true);
        ShowStatus($"Removing {row.Title}…");
        _cts ??= new CancellationTokenSource();
        CloudDeleteResult result;
        try
        {
            result = await CloudLibraryService.DeleteAsync(row.Document.Id, _cts.Token)
                .ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }

        switch (result)
        {
            case CloudDeleteResult.Success:
            case CloudDeleteResult.NotFound:
                // NotFound still means the document has to leave this listing —
                // it is gone from the remote either way.
                CloudLibraryIndex.Shared.RemoveByDocId(row.Document.Id);
                // The set keeps each id once, even if the same document is removed twice.
                RemovedDocIds.Add(row.Document.Id);
                ShowStatus(null);
                // Awaited directly rather than through RunGuarded; busy was already cleared in
                // finally, so LoadAsync's guard lets it run, and its exceptions reach the outer
                // RunGuarded.
                await LoadAsync().ConfigureAwait(true);
                break;
            case CloudDeleteResult.NotSignedIn:
                SignInRequired = true;
                ShowStatus(result.Message);
                break;
            case CloudDeleteResult.NeedsPurchase:
                PurchaseRequired = true;
                ShowStatus(result.Message);
                break;
            case CloudDeleteResult.Conflict:
                ShowStatus(result.Message);
                break;
            case CloudDeleteResult.Failed:
                ShowStatus(result.Message);
                break;
        }
    }

    /// <summary>
    /// Async void so it can be called from event handlers; every exception from the step is caught
    /// here, the controls are re-enabled, the failure is logged, and a generic message is shown.
    /// </summary>
    private async void RunGuarded(Func<Task> step)
    {
        try
        {
            await step().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            SetBusy(false);
            MarkdlyDiagnosticLog.Error("cloudlibrary", "Cloud library browser step failed unexpectedly.", exception);
            ShowStatus("Something went wrong with your cloud library. Please try again.");
        }
    }

    private void SetBusy(bool busy)
    {
        // Besides Refresh and Open, the whole list is disabled, so selection cannot change
        // mid-call.
        _busy = busy;
        RefreshButton.IsEnabled = !busy;
        OpenButton.IsEnabled = !busy && DocumentList.SelectedItem is Row;
        DocumentList.IsEnabled = !busy;
    }

    private void ShowStatus(string? message)
    {
        // A null or whitespace message hides the label; null becomes an empty string.
        StatusLabel.Text = message ?? "";
        StatusLabel.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// One row per document: its title, when it last moved, how big it is, and
    /// where it came from.
    /// </summary>
    internal sealed class Row
    {
        public Row(CloudLibraryService.CloudDocument document)
        {
            Document = document;
            // A blank or whitespace title is shown as "Untitled".
            Title = string.IsNullOrWhiteSpace(document.Title) ? "Untitled" : document.Title;
            var parts = new List<string>(3)
            {
                RelativeTime(document.UpdatedAt),
                FormatSize(document.SizeBytes),
            };
            if (!string.IsNullOrWhiteSpace(document.UpdatedByLabel))
                parts.Add(document.UpdatedByLabel);
            // Gives text such as "Updated 5 minutes ago · 12 KB", with the updated-by label
            // appended as a third part when it is not blank.
            Detail = string.Join(" · ", parts);
        }

        public CloudLibraryService.CloudDocument Document { get; }
        public string Title { get; }
        public string Detail { get; }
    }

    internal static string RelativeTime(long epochMs)
    {
        // Zero or negative values count as unknown; values past the range FromUnixTimeMilliseconds
        // accepts throw and get the same text.
        if (epochMs <= 0) return "Updated recently";
        DateTimeOffset when;
        try
        {
            when = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Updated recently";
        }

        var delta = DateTimeOffset.UtcNow - when;
        // A timestamp in the future is clamped to zero and reads "Updated just now".
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
        if (delta.TotalMinutes < 1) return "Updated just now";
        // Each unit is truncated, not rounded: 119 minutes is 1.98 hours and reads "Updated 1 hour
        // ago", and 36 hours reads "Updated yesterday".
        if (delta.TotalMinutes < 60)
        {
            var m = (int)delta.TotalMinutes;
            return m == 1 ? "Updated 1 minute ago" : $"Updated {m} minutes ago";
        }
        if (delta.TotalHours < 24)
        {
            var h = (int)delta.TotalHours;
            return h == 1 ? "Updated 1 hour ago" : $"Updated {h} hours ago";
        }
        if (delta.TotalDays < 7)
        {
            var d = (int)delta.TotalDays;
            return d == 1 ? "Updated yesterday" : $"Updated {d} days ago";
        }
        // From seven days on, the local date is shown as day, abbreviated month and year in the
        // current culture.
        return "Updated " + when.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    internal static string FormatSize(long bytes)
    {
        // Zero or negative sizes read "Empty"; below 1024 the count is exact, with "1 byte"
        // singular.
        if (bytes <= 0) return "Empty";
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        // Math.Round defaults to round-half-to-even: 1536 bytes (1.5) gives "2 KB" and 2560 bytes
        // (2.5) also gives "2 KB". Just under a mebibyte, 1048575 bytes rounds up to "1024 KB".
        if (bytes < 1024L * 1024) return $"{Math.Round(bytes / 1024.0)} KB";
        // Megabytes always keep one decimal, so 1048576 bytes gives "1.0 MB" or "1,0 MB",
        // depending on the current culture's decimal separator.
        return (bytes / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
    }
}
