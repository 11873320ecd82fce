using System.Collections.ObjectModel;
using System.Text.Json;
using Stickily.Models;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// The signed-in account's Stickis on this device: a JSON file plus an attachments folder per
/// account (<see cref="AccountStoreScope"/>). The free plan holds one Sticki and a small amount
/// of storage; Pro lifts the count and raises the storage limit. Call from the UI thread.
/// </summary>
public sealed class StickiStore
{
    public const int FreeStickiLimit = 1;
    public const long FreeStorageLimitBytes = 2L * 1024 * 1024;
    public const long ProStorageLimitBytes = 10L * 1024 * 1024 * 1024;
    public const long FreeMaxFileBytes = 1L * 1024 * 1024;
    public const long ProMaxFileBytes = 100L * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly TimeSpan EditDebounce = TimeSpan.FromSeconds(1);

    private readonly IStickiAccountContext _account;
    private readonly AccountStoreScope _scope;
    private readonly Timer _debounce;
    private ScopePaths _paths;

    public StickiStore(IStickiAccountContext account)
        : this(account, AppPaths.AppDataDirectory)
    {
    }

    internal StickiStore(IStickiAccountContext account, string baseDirectory)
    {
        _account = account;
        // The account signed in when the store first opens inherits notes kept before sign-in.
        _scope = new AccountStoreScope(baseDirectory, account.TaldaToId);
        _debounce = new Timer(_ => TalviDex.UiDispatcher.Post(FlushDebounced));
        _paths = _scope.Resolve(account.TaldaToId);
        Load();
        // A change of signed-in account switches to that account's notes.
        _account.EntitlementChanged += () => TalviDex.UiDispatcher.Post(FollowAccount);
    }

    public ObservableCollection<Sticki> Stickis { get; } = new();

    public event Action? StickisChanged;
    public event Action<Sticki>? StickiCreated;

    /// <summary>Called once edits have settled, so sync can push them.</summary>
    public Action? OnEditDebounced { get; set; }

    /// <summary>Called with the id of a deleted Sticki that the server holds too.</summary>
    public Action<string>? OnDeleteRemote { get; set; }

    /// <summary>Called with the id of a Sticki whose uploaded attachment was removed.</summary>
    public Action<string>? OnDeleteRemoteAttachment { get; set; }

    public long TotalUsedBytes => Stickis.Sum(s => s.UsedBytes);

    public long CurrentStorageLimitBytes => _account.IsPro ? ProStorageLimitBytes : FreeStorageLimitBytes;

    public bool IsAtStickiCap => !_account.IsPro && Stickis.Count >= FreeStickiLimit;

    internal string AttachmentsRoot => _paths.AttachmentsRoot;

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = Math.Max(0, bytes);
        var unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0
            ? $"{(long)value} {units[unit]}"
            : value.ToString(value < 10 ? "0.#" : "0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }

    public Sticki? FindById(string id) => Stickis.FirstOrDefault(s => s.Id == id);

    public Sticki CreateSticki(string title = "", string text = "")
    {
        if (IsAtStickiCap)
        {
            throw new StickiStoreException(StickiStoreErrorKind.StickiLimitReached,
                $"The free plan holds {FreeStickiLimit} Sticki. Upgrade to Pro for unlimited Stickis.");
        }
        var sticki = new Sticki { Title = title, Text = text };
        if (TotalUsedBytes + sticki.UsedBytes > CurrentStorageLimitBytes)
        {
            throw QuotaExceeded();
        }
        Stickis.Insert(Stickis.TakeWhile(s => s.Pinned).Count(), sticki);
        Save();
        StickiCreated?.Invoke(sticki);
        StickisChanged?.Invoke();
        OnEditDebounced?.Invoke();
        return sticki;
    }

    public void UpdateTitle(string id, string title) => Edit(id, s => s.Title = title);

    public void UpdateText(string id, string text) => Edit(id, s => s.Text = text);

    public void UpdateColor(string id, string colorName) => Edit(id, s => s.Color = colorName, debounce: false);

    public void SetPinned(string id, bool pinned)
    {
        var sticki = Require(id);
        if (sticki.Pinned == pinned) return;
        sticki.Pinned = pinned;
        Touch(sticki);
        // Pinned notes lead the list, newest first within each group.
        var ordered = Stickis.OrderByDescending(s => s.Pinned).ThenByDescending(s => s.CreatedAt).ToList();
        Stickis.Move(Stickis.IndexOf(sticki), ordered.IndexOf(sticki));
        Save();
        StickisChanged?.Invoke();
        OnEditDebounced?.Invoke();
    }

    /// <summary>Records the share state the service confirmed; not an edit, so nothing is pushed.</summary>
    public void SetShareState(string id, bool shared, bool allowEdit)
    {
        if (FindById(id) is not { } sticki) return;
        if (sticki.Shared == shared && sticki.ShareAllowEdit == allowEdit) return;
        sticki.Shared = shared;
        sticki.ShareAllowEdit = allowEdit;
        Save();
        StickisChanged?.Invoke();
    }

    /// <summary>Copies a file into the account's attachments and attaches it, replacing any earlier one.</summary>
    public void AttachFile(string id, string sourcePath)
    {
        var sticki = Require(id);
        var info = new FileInfo(sourcePath);
        var size = info.Length;
        var maxFile = _account.IsPro ? ProMaxFileBytes : FreeMaxFileBytes;
        if (size > maxFile)
        {
            throw new StickiStoreException(StickiStoreErrorKind.FileTooLarge,
                $"That file is larger than {FormatBytes(maxFile)}, the most a Sticki can carry on your plan.");
        }
        if (TotalUsedBytes - (sticki.Attachment?.SizeBytes ?? 0) + size > CurrentStorageLimitBytes)
        {
            throw QuotaExceeded();
        }

        var fileName = Path.GetFileName(sourcePath);
        var relative = Path.Join(sticki.Id, fileName);
        var target = AppPaths.ResolvePathUnderRoot(_paths.AttachmentsRoot, sticki.Id, fileName);
        var old = ResolveLocalAttachmentPath(sticki);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(sourcePath, target, overwrite: true);
        if (old is not null && old != target) TryDelete(old);

        sticki.Attachment = new StickiAttachment { Filename = fileName, SizeBytes = size, LocalFile = relative };
        Touch(sticki);
        Save();
        StickisChanged?.Invoke();
        OnEditDebounced?.Invoke();
    }

    /// <summary>Detaches the Sticki's file and deletes its copy on this device.</summary>
    public void RemoveAttachment(string id)
    {
        var sticki = Require(id);
        if (sticki.Attachment is null) return;
        var uploaded = sticki.Attachment.Uploaded;
        if (ResolveLocalAttachmentPath(sticki) is { } local) TryDelete(local);
        sticki.Attachment = null;
        Touch(sticki);
        Save();
        StickisChanged?.Invoke();
        OnEditDebounced?.Invoke();
        if (uploaded) OnDeleteRemoteAttachment?.Invoke(id);
    }

    /// <summary>The attachment's file on this device, or null when it has not been downloaded.</summary>
    public string? ResolveLocalAttachmentPath(Sticki sticki)
    {
        if (sticki.Attachment?.LocalFile is not { Length: > 0 } local) return null;
        var path = AppPaths.ResolvePathUnderRoot(_paths.AttachmentsRoot, local.Split('/', '\\'));
        return File.Exists(path) ? path : null;
    }

    /// <summary>Records where a downloaded attachment was saved.</summary>
    internal void RecordDownloadedAttachment(string id, string relativeFile)
    {
        if (FindById(id)?.Attachment is not { } attachment) return;
        attachment.LocalFile = relativeFile;
        Save();
    }

    public void DeleteSticki(string id)
    {
        if (FindById(id) is not { } sticki) return;
        Stickis.Remove(sticki);
        TryDeleteDirectory(AppPaths.ResolvePathUnderRoot(_paths.AttachmentsRoot, sticki.Id));
        Save();
        StickisChanged?.Invoke();
        if (sticki.SyncState != SyncState.LocalOnly) OnDeleteRemote?.Invoke(sticki.Id);
    }

    /// <summary>Forgets every Sticki and attachment of the current account on this device.</summary>
    public void ClearAllLocalData()
    {
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);
        Stickis.Clear();
        TryDelete(_paths.StorePath);
        TryDeleteDirectory(_paths.AttachmentsRoot);
        Directory.CreateDirectory(_paths.AttachmentsRoot);
        StickisChanged?.Invoke();
    }

    /// <summary>Notes that still need pushing to the server.</summary>
    internal IReadOnlyList<Sticki> PendingUpload() =>
        Stickis.Where(s => s.SyncState is SyncState.LocalOnly or SyncState.Failed).ToList();

    internal void MarkSyncState(string id, SyncState state, DateTimeOffset? updatedAt = null)
    {
        if (FindById(id) is not { } sticki) return;
        // An edit made while the upload ran keeps the note pending.
        if (state == SyncState.Synced && updatedAt is { } sent && sticki.UpdatedAt > sent) return;
        sticki.SyncState = state;
        Save();
    }

    /// <summary>
    /// Merges the server's notes: a newer server copy replaces the local one, a note only the
    /// server has is added, and a synced local note the server no longer lists is removed.
    /// </summary>
    internal void ApplyRemote(IReadOnlyList<Sticki> remote)
    {
        var remoteIds = remote.Select(r => r.Id).ToHashSet();
        foreach (var gone in Stickis.Where(s => s.SyncState == SyncState.Synced && !remoteIds.Contains(s.Id)).ToList())
        {
            Stickis.Remove(gone);
        }
        foreach (var r in remote)
        {
            r.SyncState = SyncState.Synced;
            if (FindById(r.Id) is not { } local)
            {
                Stickis.Add(r);
            }
            else if (r.UpdatedAt > local.UpdatedAt && local.SyncState == SyncState.Synced)
            {
                // The local copy of a file that did not change is kept.
                if (r.Attachment is { } a && local.Attachment is { } la && a.Filename == la.Filename && a.SizeBytes == la.SizeBytes)
                {
                    a.LocalFile = la.LocalFile;
                }
                Stickis[Stickis.IndexOf(local)] = r;
            }
        }
        var ordered = Stickis.OrderByDescending(s => s.Pinned).ThenByDescending(s => s.CreatedAt).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var at = Stickis.IndexOf(ordered[i]);
            if (at != i) Stickis.Move(at, i);
        }
        Save();
        StickisChanged?.Invoke();
    }

    private void FollowAccount()
    {
        var paths = _scope.Resolve(_account.TaldaToId);
        if (paths.StorePath == _paths.StorePath) return;
        FlushDebounced();
        _paths = paths;
        Load();
        StickisChanged?.Invoke();
    }

    private void Edit(string id, Action<Sticki> change, bool debounce = true)
    {
        var sticki = Require(id);
        change(sticki);
        Touch(sticki);
        StickisChanged?.Invoke();
        if (debounce)
        {
            // Typing saves and pushes once the person pauses.
            _debounce.Change(EditDebounce, Timeout.InfiniteTimeSpan);
            return;
        }
        Save();
        OnEditDebounced?.Invoke();
    }

    private void FlushDebounced()
    {
        Save();
        OnEditDebounced?.Invoke();
    }

    private static void Touch(Sticki sticki)
    {
        sticki.UpdatedAt = DateTimeOffset.UtcNow;
        if (sticki.SyncState == SyncState.Synced) sticki.SyncState = SyncState.LocalOnly;
    }

    private Sticki Require(string id) => FindById(id)
        ?? throw new StickiStoreException(StickiStoreErrorKind.NotFound, "That Sticki no longer exists.");

    private StickiStoreException QuotaExceeded() => new(StickiStoreErrorKind.StorageQuotaExceeded,
        $"Your Stickis use all {FormatBytes(CurrentStorageLimitBytes)} of your storage. Free some space or upgrade to Pro.");

    private void Load()
    {
        Stickis.Clear();
        try
        {
            if (File.Exists(_paths.StorePath)
                && JsonSerializer.Deserialize<List<Sticki>>(File.ReadAllText(_paths.StorePath), JsonOptions) is { } loaded)
            {
                foreach (var s in loaded.OrderByDescending(s => s.Pinned).ThenByDescending(s => s.CreatedAt))
                    Stickis.Add(s);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticFailureLog.Persist("sticki_store_load", ex);
        }
    }

    private void Save()
    {
        try
        {
            var tmp = _paths.StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Stickis.ToList(), JsonOptions));
            AppPaths.TryRestrictFileMode(tmp);
            File.Move(tmp, _paths.StorePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticFailureLog.Persist("sticki_store_save", ex);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
