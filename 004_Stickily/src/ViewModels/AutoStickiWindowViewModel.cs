/*
 * Mirrors AutoStickiService's clipboard history into an observable collection for a panel, and
 * exposes paste, delete, clear, refresh and send commands that forward to the service. The
 * constructor subscribes to HistoryChanged, copies the current history immediately, then starts a
 * refresh without awaiting it. Each change notification is posted to the UI dispatcher, where the
 * collection is cleared and rebuilt from the service's list. Detach must be called when the panel
 * goes away so the service stops holding this handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Stickily.Services;
using Stickily.Services.Api;
using TalviDex;

namespace Stickily.ViewModels;

/// <summary>Auto-Sticki history panel state.</summary>
public sealed class AutoStickiWindowViewModel : ViewModelBase
{
    private readonly AutoStickiService _service;

    public AutoStickiWindowViewModel(AutoStickiService service)
    {
        _service = service;
        // The parameter is cast with as, so a missing or non-item parameter becomes null and
        // PasteAsync returns without doing anything.
        PasteCommand = new AsyncRelayCommand(p => PasteAsync(p as ClipboardWireItem));
        DeleteCommand = new AsyncRelayCommand(p => DeleteAsync(p as ClipboardWireItem));
        ClearAllCommand = new AsyncRelayCommand(() => _service.ClearAllAsync("panel"));
        RefreshCommand = new AsyncRelayCommand(() => _service.RefreshHistoryAsync());
        SendCurrentClipboardCommand = new AsyncRelayCommand(() => _service.PushCurrentClipboardAsync("panel_button"));
        _service.HistoryChanged += OnHistoryChanged;
        ReloadHistory();
        // Started without awaiting; fresh results reach History through HistoryChanged rather than
        // through this call.
        _ = _service.RefreshHistoryAsync();
        Analytics.Track(Env.StickilyPostHogKey, "auto_sticki_history_viewed");
    }

    public ObservableCollection<ClipboardWireItem> History { get; } = new();
    public ICommand PasteCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SendCurrentClipboardCommand { get; }

    public bool IsEnabled => _service.Enabled;
    public string CopyHotKeyLabel => _service.CopyHotKeyLabel;

    private async Task PasteAsync(ClipboardWireItem? item)
    {
        if (item is null)
            return;
        await _service.PasteItemAsync(item, "panel", synthesizePaste: false);
        // Tracked only after the paste completes; an exception from the service skips this event.
        Analytics.Track(Env.StickilyPostHogKey, "auto_sticki_item_selected");
    }

    private async Task DeleteAsync(ClipboardWireItem? item)
    {
        var id = item?.Id;
        if (!string.IsNullOrEmpty(id))
            await _service.DeleteItemAsync(id);
    }

    private void OnHistoryChanged() =>
        TalviDex.UiDispatcher.Post(ReloadHistory);

    private void ReloadHistory()
    {
        History.Clear();
        foreach (var item in _service.History)
            History.Add(item);
    }

    public void Detach() => _service.HistoryChanged -= OnHistoryChanged;
}
