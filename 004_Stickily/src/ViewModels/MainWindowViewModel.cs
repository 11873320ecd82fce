/*
 * Drives the main window's note list and editor over three services: StickiStore holds the notes,
 * SyncService reports sync state and downloads attachments, and LicenseService supplies
 * entitlement and access state. Choosing a Selected note loads its title and text into the editor
 * fields, and later edits write straight back to the store under that note's id. Store, sync and
 * entitlement events are posted to the UI dispatcher before they touch bound properties or command
 * state. Failures the window should show are reported through the ErrorRequested callback instead
 * of being thrown to the view.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using TalviDex;

namespace Stickily.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly StickiStore _store;
    private readonly SyncService _sync;
    private readonly LicenseService _license;
    private Sticki? _selected;
    /// <summary>
    /// True only while LoadEditorFromSelection copies a note into the editor, so those assignments
    /// are not written back to the store as edits.
    /// </summary>
    private bool _suppressEditorWrites;

    public MainWindowViewModel(StickiStore store, SyncService sync, LicenseService license)
    {
        _store = store;
        _sync = sync;
        _license = license;

        // Creation is allowed for Pro users or while the store is below its cap; OnStoreChanged
        // and PublishAccess raise CanExecuteChanged because RelayCommand cannot see either value
        // change.
        NewStickiCommand = new RelayCommand(NewSticki,
            () => _license.IsPro || !_store.IsAtStickiCap);
        DeleteSelectedCommand = new RelayCommand(DeleteSelected, () => Selected is not null);
        OpenSettingsCommand = new RelayCommand(() => OpenSettingsRequested?.Invoke());
        UpgradeCommand = new RelayCommand(() => UpgradeRequested?.Invoke("main_window"));
        RefreshCommand = new AsyncRelayCommand(async () => await _sync.ListStickisAsync());
        OpenAttachmentCommand = new AsyncRelayCommand(p => OpenAttachmentAsync(p as string));

        _store.StickisChanged += OnStoreChanged;
        _sync.SyncStateChanged += OnSyncChanged;
        _license.EntitlementChanged += OnEntitlementChanged;
        // Seeds the footer, storage fraction and status text before any service event arrives.
        UpdateStatus();
    }

    public ObservableCollection<Sticki> Stickis => _store.Stickis;

    public Action? OpenSettingsRequested { get; set; }
    public Action<string>? UpgradeRequested { get; set; }
    public Action<string>? ErrorRequested { get; set; }

    public ICommand NewStickiCommand { get; }
    public ICommand DeleteSelectedCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand UpgradeCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenAttachmentCommand { get; }

    public Sticki? Selected
    {
        get => _selected;
        set
        {
            // When SetField reports a change, the editor is reloaded and DeleteSelectedCommand,
            // whose predicate depends on Selected, is re-evaluated.
            if (SetField(ref _selected, value))
            {
                LoadEditorFromSelection();
                (DeleteSelectedCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private string _editorTitle = "";

    public string EditorTitle
    {
        get => _editorTitle;
        set
        {
            // Writes go to whichever note is selected at the moment of the set; with nothing
            // selected, the edit stays only in the editor field.
            if (SetField(ref _editorTitle, value) && !_suppressEditorWrites && Selected is not null)
                _store.UpdateTitle(Selected.Id, value);
        }
    }

    private string _editorText = "";

    public string EditorText
    {
        get => _editorText;
        set
        {
            if (SetField(ref _editorText, value) && !_suppressEditorWrites && Selected is not null)
                _store.UpdateText(Selected.Id, value);
        }
    }

    private string _statusText = "";
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public string FooterLabel
    {
        get
        {
            var count = Stickis.Count;
            // For example, one note gives "1 Sticki · …", while zero or several notes give the
            // plural noun.
            var noun = count == 1 ? "Sticki" : "Stickis";
            return $"{count} {noun} · {StickiStore.FormatBytes(_store.TotalUsedBytes)} / {StickiStore.FormatBytes(_store.CurrentStorageLimitBytes)}";
        }
    }

    public double StorageFraction
    {
        get
        {
            // Clamps a non-negative usage into 0 to 1: a limit of 1000 with 250 used gives 0.25,
            // 1500 used is capped to 1.0, and a limit of 0 is treated as 1 so the division never
            // divides by zero.
            var limit = Math.Max(1L, _store.CurrentStorageLimitBytes);
            return Math.Min(limit, _store.TotalUsedBytes) / (double)limit;
        }
    }

    public bool IsPro => _license.IsPro;

    /// <summary>Progressive access state.</summary>
    public AccessState Access => _license.AccessState;

    /// <summary>Remote offer screens.</summary>
    public ResolvedOfferScreens OfferScreensNow() => _license.OfferScreensNow();

    public event Action? AccessChanged;

    /// <summary>
    /// Cancellation of the reconfirmation is swallowed here; any other exception reaches the
    /// caller.
    /// </summary>
    public async Task ReconfirmAccessAsync()
    {
        try
        {
            await _license.ReconfirmAccessAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    public string TierLabel => "Pro";
    public bool ShowUpgrade => false;

    private void NewSticki()
    {
        try
        {
            // Selecting the new note also loads its empty title and text into the editor.
            var created = _store.CreateSticki("", "");
            Selected = created;
        }
        catch (StickiStoreException ex)
        {
            ErrorRequested?.Invoke(ex.Message);
        }
    }

    public void SetColor(string stickiId, string colorName) =>
        _store.UpdateColor(stickiId, colorName);

    /// <summary>
    /// Flips the stored pin flag; an unknown id is ignored.
    /// </summary>
    public void TogglePin(string stickiId)
    {
        var sticki = _store.FindById(stickiId);
        if (sticki is not null)
            _store.SetPinned(stickiId, !sticki.Pinned);
    }

    public void AttachFile(string stickiId, string sourcePath)
    {
        try
        {
            _store.AttachFile(stickiId, sourcePath);
        }
        catch (StickiStoreException ex)
        {
            ErrorRequested?.Invoke(ex.Message);
        }
        catch (IOException)
        {
            ErrorRequested?.Invoke("Couldn't attach that file. Try again.");
        }
        catch (UnauthorizedAccessException)
        {
            ErrorRequested?.Invoke("Couldn't read that file.");
        }
    }

    private async Task OpenAttachmentAsync(string? stickiId)
    {
        if (string.IsNullOrEmpty(stickiId))
            return;
        var sticki = _store.FindById(stickiId);
        if (sticki?.Attachment is null)
            return;
        try
        {
            // A locally available copy is used first; the attachment is downloaded through sync
            // only when the store resolves no path.
            var path = _store.ResolveLocalAttachmentPath(sticki)
                       ?? await _sync.DownloadAttachmentAsync(sticki);
            if (!ShellActions.TryOpenPath(path, "sticki_attachment"))
                ErrorRequested?.Invoke("Couldn't open that attachment.");
        }
        catch (HttpRequestException)
        {
            ErrorRequested?.Invoke("Couldn't download that attachment. Check your connection.");
        }
        catch (TaskCanceledException)
        {
            ErrorRequested?.Invoke("Couldn't download that attachment. Check your connection.");
        }
        catch (IOException)
        {
            ErrorRequested?.Invoke("Couldn't save that attachment.");
        }
        catch (UnauthorizedAccessException)
        {
            ErrorRequested?.Invoke("Couldn't save that attachment.");
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from resolving, downloading or opening is reported as a
            // sign-in prompt.
            ErrorRequested?.Invoke("Sign in to open attachments.");
        }
        catch (StickiStoreException ex)
        {
            ErrorRequested?.Invoke(ex.Message);
        }
    }

    private void DeleteSelected()
    {
        if (Selected is not null)
            DeleteById(Selected.Id);
    }

    public StickiShareClient ShareClient => _sync.Shares;

    public Sticki? FindSticki(string stickiId) => _store.FindById(stickiId);

    public void RecordShareState(string stickiId, StickiShare share) =>
        _store.SetShareState(stickiId, share.Shared, share.AllowEdit);

    public void RequestSyncNow() => _sync.RequestImmediateSync();

    public void DeleteById(string stickiId)
    {
        _store.DeleteSticki(stickiId);
        // Clearing Selected after deleting the selected note empties the editor fields; deleting
        // another note leaves the editor untouched.
        if (Selected?.Id == stickiId)
            Selected = null;
    }

    private void LoadEditorFromSelection()
    {
        // The flag brackets both assignments, so the EditorTitle and EditorText setters update
        // their fields and notify without writing back to the store.
        _suppressEditorWrites = true;
        EditorTitle = Selected?.Title ?? "";
        EditorText = Selected?.Text ?? "";
        _suppressEditorWrites = false;
    }

    private void OnStoreChanged()
    {
        TalviDex.UiDispatcher.Post(() =>
        {
            // If the selected note has disappeared from the store, selection moves to the first
            // remaining note, or to null when the list is empty.
            if (Selected is not null && _store.FindById(Selected.Id) is null)
                Selected = Stickis.Count > 0 ? Stickis[0] : null;
            (NewStickiCommand as RelayCommand)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(Access));
            AccessChanged?.Invoke();
            UpdateStatus();
        });
    }

    private void OnSyncChanged() => TalviDex.UiDispatcher.Post(UpdateStatus);

    private void OnEntitlementChanged() => TalviDex.UiDispatcher.Post(PublishAccess);

    /// <summary>
    /// The last access kind published; PollAccessDeadline compares against it so that repeated
    /// polls republish only when the kind has moved.
    /// </summary>
    private AccessStateKind _lastAccessKind;

    private void PublishAccess()
    {
        _lastAccessKind = _license.AccessState.Kind;
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(TierLabel));
        OnPropertyChanged(nameof(ShowUpgrade));
        OnPropertyChanged(nameof(Access));
        (NewStickiCommand as RelayCommand)?.RaiseCanExecuteChanged();
        AccessChanged?.Invoke();
        UpdateStatus();
    }

    /// <summary>
    /// Republishes access when its kind changed since the last publish.
    /// </summary>
    public void PollAccessDeadline()
    {
        // Meant for periodic calls: if the kind changes between polls, the first poll after the
        // change publishes once, and later polls return early until it changes again.
        var kind = _license.AccessState.Kind;
        if (kind == _lastAccessKind)
            return;
        _lastAccessKind = kind;
        PublishAccess();
    }

    private void UpdateStatus()
    {
        OnPropertyChanged(nameof(FooterLabel));
        OnPropertyChanged(nameof(StorageFraction));
        // Status precedence: not being signed in wins over an active sync, which wins over the
        // usage summary.
        if (!_license.IsAuthenticated)
        {
            StatusText = "Not signed in — your Stickis stay on this device.";
        }
        else if (_sync.IsSyncing)
        {
            StatusText = "Syncing…";
        }
        else
        {
            StatusText = "Unlimited Stickis · " + StickiStore.FormatBytes(_store.TotalUsedBytes) + " used";
        }
    }
}
