/*
 * Shows saved transcripts from the shared history store as a GTK page, filtered by a trimmed
 * search query and a favorites toggle, and laid out either as a flat newest-first list while
 * searching or as collapsible per-day sections otherwise. Change events from both the history
 * store and the sync service are posted through the UI dispatcher to Rebuild, which discards every
 * row widget and builds them again. Checked rows are tracked by item id, so selection survives
 * each rebuild. Row buttons flip favorites, delete, or copy a single text, and the action bar
 * joins all selected texts oldest-first onto the clipboard. Dispose detaches from both singleton
 * events.
 */
using System.Globalization;
using System.Linq;
using TalviDex;
using Gtk;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;
using SayCopyPaste.UI;

namespace SayCopyPaste.Views;

/// <summary>The page below the "Save &amp; Sync" box. Backed by the same
/// <see cref="TranscriptHistory"/> store (local + cloud); this view adds select-to-append, plus
/// star-to-favorite and delete.</summary>
internal sealed class HistoryView : IDisposable
{
    public Widget Root => _root;

    private readonly IClipboardWriter _clipboard;
    private readonly TranscriptHistory _history = TranscriptHistory.Instance;
    private readonly DictationSyncService _sync = DictationSyncService.Instance;

    private readonly Box _root;
    private readonly SearchEntry _search;
    private readonly ToggleButton _favoritesToggle;
    private readonly Box _actions;
    private readonly Button _appendButton;
    private readonly Button _clearButton;
    private readonly Box _listBox;

    /// <summary>
    /// Ids of checked rows, kept apart from the widgets so a rebuild can restore each checkbox;
    /// Delete prunes it and "Clear selection" empties it.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    private string _query = "";
    private bool _favoritesOnly;
    /// <summary>
    /// True only while Rebuild runs; checkbox toggle handlers ignore events while it is set.
    /// </summary>
    private bool _rebuilding;
    private bool _disposed;

    public HistoryView(IClipboardWriter clipboard)
    {
        _clipboard = clipboard;
        ApplyHistoryCss();

        _root = Box.New(Orientation.Vertical, 8);
        _root.MarginStart = _root.MarginEnd = 18;
        _root.MarginTop = 8;
        _root.MarginBottom = 8;

        Box toolbar = Box.New(Orientation.Horizontal, 8);
        _search = SearchEntry.New();
        _search.PlaceholderText = "Search transcripts"; // the property: gtk_search_entry_set_placeholder_text is GTK 4.10+
        _search.Hexpand = true;
        // The query is stored trimmed, so whitespace-only input counts as no search and keeps the
        // date grouping.
        _search.OnSearchChanged += (_, _) => { _query = (_search.GetText() ?? "").Trim(); Rebuild(); };
        toolbar.Append(_search);
        _favoritesToggle = ToggleButton.NewWithLabel("Favorites only");
        _favoritesToggle.Valign = Align.Center;
        _favoritesToggle.OnToggled += (_, _) => { _favoritesOnly = _favoritesToggle.GetActive(); Rebuild(); };
        toolbar.Append(_favoritesToggle);
        Button refreshButton = Button.NewWithLabel("Refresh");
        refreshButton.Valign = Align.Center;
        refreshButton.OnClicked += (_, _) => OnShown();
        toolbar.Append(refreshButton);
        _root.Append(toolbar);

        _actions = Box.New(Orientation.Horizontal, 8);
        _appendButton = Button.NewWithLabel("Append & copy");
        _appendButton.OnClicked += (_, _) => _ = AppendAndCopyAsync();
        _actions.Append(_appendButton);
        _clearButton = Button.NewWithLabel("Clear selection");
        _clearButton.AddCssClass("flat");
        _clearButton.OnClicked += (_, _) => { _selected.Clear(); Rebuild(); };
        _actions.Append(_clearButton);
        _root.Append(_actions);
        UpdateActionBar();

        _listBox = Box.New(Orientation.Vertical, 6);
        ScrolledWindow scroll = new() { Hexpand = true, Vexpand = true };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(_listBox);
        _root.Append(scroll);

        // Both stores are process-wide singletons that outlive this view, so these handlers must
        // be detached in Dispose.
        _history.Changed += OnStoreChanged;
        _sync.Changed += OnStoreChanged;
        // Pull anything newer from the cloud whenever the panel is shown.
        _root.OnMap += (_, _) => OnShown();
        Rebuild();
    }

    /// Called when the panel reveals this page: re-sync from the cloud.
    public void OnShown() => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        // No widgets are touched after the await; fetched data reaches the view only through the
        // Changed events, and a failure is just logged.
        try { await _sync.FetchAllAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "history", "history_refresh_failed", ex); }
    }

    private void OnStoreChanged() => UiDispatcher.Post(Rebuild);

    private void Rebuild()
    {
        if (_disposed) return;
        // The finally block resets the flag and refreshes the action bar on every early return
        // too.
        _rebuilding = true;
        try
        {
        ClearChildren(_listBox);

        if (!_history.IsSavingEnabled)
        {
            _listBox.Append(EmptyState("Saving is off", "Turn on \"Save dictations\" in the \"Save & Sync\" section above to keep a history and (on Pro) sync across your other SayCopyPaste devices."));
            return;
        }

        // Matches applies both filters; with favorites-only on and query "note", only starred
        // items whose text contains "note" in any casing are kept.
        List<TranscriptHistory.Item> filtered = _history.Items.Where(Matches).ToList();
        if (filtered.Count == 0)
        {
            bool filtering = _query.Length > 0 || _favoritesOnly;
            _listBox.Append(EmptyState(
                filtering ? "No matches" : "No saved dictations yet",
                filtering ? "Try a different search, or turn off the favorites filter." : "Dictations you save here also sync to your other SayCopyPaste devices when you're on Pro."));
            return;
        }

        // While searching, skip the date groupings (a flat, newest-first list reads better).
        if (_query.Length > 0)
        {
            foreach (TranscriptHistory.Item item in filtered.OrderByDescending(i => i.CreatedAt))
                _listBox.Append(BuildRow(item));
            return;
        }

        // Items are grouped by the local calendar date of CreatedAt; an item from 23:30 yesterday
        // local time lands under "Yesterday" and starts expanded, while older days use the "MMM d,
        // yyyy" title and start collapsed.
        DateTime today = DateTimeOffset.Now.Date;
        DateTime yesterday = today.AddDays(-1);
        foreach (IGrouping<DateTime, TranscriptHistory.Item> group in filtered
            .GroupBy(i => i.CreatedAt.ToLocalTime().Date)
            .OrderByDescending(g => g.Key))
        {
            DateTime day = group.Key;
            string title = day == today ? "Today" : day == yesterday ? "Yesterday" : day.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
            bool expandedByDefault = day == today || day == yesterday;
            Expander groupExpander = Expander.New(title);
            groupExpander.AddCssClass("scp-history-group");
            Box inner = Box.New(Orientation.Vertical, 4);
            inner.MarginStart = 8;
            inner.MarginTop = 4;
            foreach (TranscriptHistory.Item item in group.OrderByDescending(i => i.CreatedAt))
                inner.Append(BuildRow(item));
            groupExpander.SetChild(inner);
            groupExpander.SetExpanded(expandedByDefault);
            _listBox.Append(groupExpander);
        }
        }
        finally
        {
            _rebuilding = false;
            UpdateActionBar();
        }
    }

    private bool Matches(TranscriptHistory.Item item)
    {
        if (_favoritesOnly && !item.Favorite) return false;
        // Ordinal case-insensitive search, so "abc" matches "xABCy"; a null text is treated as
        // empty and never matches a non-empty query.
        if (_query.Length > 0 && (item.Text ?? "").IndexOf(_query, StringComparison.OrdinalIgnoreCase) < 0) return false;
        return true;
    }

    private Widget BuildRow(TranscriptHistory.Item item)
    {
        Box row = Box.New(Orientation.Horizontal, 8);
        row.AddCssClass("scp-history-row");

        CheckButton check = CheckButton.New();
        check.Valign = Align.Center;
        // Restores the check state from the id set because the row is freshly created on each
        // rebuild.
        check.SetActive(_selected.Contains(item.Id));
        check.OnToggled += (_, _) =>
        {
            if (_rebuilding) return;
            if (check.GetActive()) _selected.Add(item.Id); else _selected.Remove(item.Id);
            UpdateActionBar();
        };
        row.Append(check);

        Button star = Button.NewWithLabel(item.Favorite ? "★" : "☆");
        star.AddCssClass("flat");
        star.AddCssClass("scp-history-star");
        if (item.Favorite) star.AddCssClass("accent");
        star.Valign = Align.Center;
        star.SetTooltipText(item.Favorite ? "Remove favorite" : "Add favorite");
        star.OnClicked += (_, _) => _ = ToggleFavoriteAsync(item);
        row.Append(star);

        Box textColumn = Box.New(Orientation.Vertical, 2);
        textColumn.Hexpand = true;
        textColumn.Valign = Align.Center;
        Label text = Label.New(item.Text);
        text.AddCssClass("scp-history-text");
        text.Halign = Align.Start;
        text.Xalign = 0;
        text.SetWrap(true);
        textColumn.Append(text);
        Label meta = Label.New(BuildMeta(item));
        meta.AddCssClass("muted");
        meta.Halign = Align.Start;
        meta.Xalign = 0;
        textColumn.Append(meta);
        row.Append(textColumn);

        Button copyButton = Button.NewWithLabel("Copy");
        copyButton.AddCssClass("flat");
        copyButton.Valign = Align.Center;
        // The text is captured when the row is built; a later edit to the item reaches this button
        // only after the next rebuild.
        copyButton.OnClicked += (_, _) => _ = CopyAndFlashAsync(copyButton, item.Text);
        row.Append(copyButton);

        Button delete = Button.NewWithLabel("Delete");
        delete.AddCssClass("flat");
        delete.Valign = Align.Center;
        delete.OnClicked += (_, _) => Delete(item);
        row.Append(delete);

        return row;
    }

    private static string BuildMeta(TranscriptHistory.Item item)
    {
        // Meta line is the local creation time, then the device label when it is not blank, then
        // "Synced" when the item has a remote id, joined by " · ".
        List<string> parts = new()
        {
            item.CreatedAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture)
        };
        if (!string.IsNullOrWhiteSpace(item.DeviceLabel)) parts.Add(item.DeviceLabel!);
        if (!string.IsNullOrEmpty(item.RemoteId)) parts.Add("Synced");
        return string.Join(" · ", parts);
    }

    private static Widget EmptyState(string title, string subtitle)
    {
        Box box = Box.New(Orientation.Vertical, 6);
        box.MarginTop = 24;
        Label heading = Label.New(title);
        heading.AddCssClass("h2");
        heading.Halign = Align.Start;
        heading.Xalign = 0;
        box.Append(heading);
        Label sub = Label.New(subtitle);
        sub.AddCssClass("muted");
        sub.Halign = Align.Start;
        sub.Xalign = 0;
        sub.SetWrap(true);
        box.Append(sub);
        return box;
    }

    private async Task ToggleFavoriteAsync(TranscriptHistory.Item item)
    {
        // The target is taken from the item snapshot this row was built from.
        bool target = !item.Favorite;
        _history.SetFavorite(item.Id, target);
        // Items without a remote id are only changed locally and are never reverted.
        if (!string.IsNullOrEmpty(item.RemoteId) && !await _sync.SetFavoriteRemoteAsync(item.RemoteId!, target).ConfigureAwait(false))
            // A failed sync — revert so the optimistic flip doesn't
            // leave the local list out of line with the cloud copy.
            UiDispatcher.Post(() => _history.SetFavorite(item.Id, !target));
    }

    private async Task AppendAndCopyAsync()
    {
        // Only ids still present in the store contribute, and texts are ordered oldest-first so
        // the joined result reads in dictation order.
        List<string> chosen = _history.Items
            .Where(i => _selected.Contains(i.Id))
            .OrderBy(i => i.CreatedAt)
            .Select(i => i.Text)
            .ToList();
        if (chosen.Count == 0) return;
        string joined = AppendCopyFormatter.Join(chosen);
        // The formatter may yield an empty string, in which case nothing is copied and the button
        // is left untouched.
        if (joined.Length == 0) return;

        // The button is disabled and shows the result for 1.2 seconds; UpdateActionBar then
        // restores its label and sensitivity from the selection count, which this method does not
        // clear.
        UiDispatcher.Post(() => _appendButton.Sensitive = false);
        bool ok = await CopyAsync(joined).ConfigureAwait(false);
        UiDispatcher.Post(() => _appendButton.SetLabel(ok ? "Copied" : "Couldn't copy"));
        await Task.Delay(1200).ConfigureAwait(false);
        UiDispatcher.Post(UpdateActionBar);
    }

    private async Task CopyAndFlashAsync(Button button, string text)
    {
        bool ok = await CopyAsync(text).ConfigureAwait(false);
        // The button stays disabled while the result label shows, then reverts to "Copy" after 1.2
        // seconds.
        UiDispatcher.Post(() => { button.SetLabel(ok ? "Copied" : "Couldn't copy"); button.Sensitive = false; });
        await Task.Delay(1200).ConfigureAwait(false);
        UiDispatcher.Post(() => { button.SetLabel("Copy"); button.Sensitive = true; });
    }

    private async Task<bool> CopyAsync(string text)
    {
        // Exceptions are logged and turned into false, so callers show "Couldn't copy" instead of
        // faulting a discarded task.
        try { return await _clipboard.WriteAsync(text).ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "history", "history_copy_failed", ex); return false; }
    }

    private void Delete(TranscriptHistory.Item item)
    {
        // The remote id is read before removal, and the remote delete is started without awaiting
        // or checking its result.
        _selected.Remove(item.Id);
        string? remoteId = item.RemoteId;
        _history.Remove(item);
        if (!string.IsNullOrEmpty(remoteId)) _ = _sync.DeleteRemoteAsync(remoteId!);
    }

    private void UpdateActionBar()
    {
        // The action bar is hidden entirely when nothing is selected; with three checked rows the
        // button reads "Append & copy (3)".
        int count = _selected.Count;
        _actions.Visible = count > 0;
        _appendButton.SetLabel(count > 0 ? $"Append & copy ({count})" : "Append & copy");
        _appendButton.Sensitive = count > 0;
        _clearButton.Sensitive = count > 0;
    }

    private static void ClearChildren(Box box)
    {
        Widget? next;
        for (Widget? child = box.GetFirstChild(); child is not null; child = next)
        {
            // The next sibling must be fetched before Remove, since removing the child unlinks it
            // from the sibling chain.
            next = child.GetNextSibling();
            box.Remove(child);
        }
    }

    /// <summary>
    /// Registers the row, star and group-header styles on the display each time a view is
    /// constructed.
    /// </summary>
    private static void ApplyHistoryCss() => GtkUi.ApplyCssToDisplay("""
        .scp-history-row { padding: 4px 2px; }
        .scp-history-text { font-size: 14px; }
        .scp-history-star { font-size: 16px; padding: 0 6px; min-width: 0; }
        .scp-history-group > label { font-weight: 600; }
        """);

    public void Dispose()
    {
        // Repeat calls are no-ops; rebuilds already queued on the dispatcher return immediately
        // because Rebuild checks the same flag.
        if (_disposed) return;
        _disposed = true;
        _history.Changed -= OnStoreChanged;
        _sync.Changed -= OnStoreChanged;
    }
}
