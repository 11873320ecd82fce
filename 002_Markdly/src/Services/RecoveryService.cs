using System.Windows.Threading;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Crash-recovery helper that writes a throttled snapshot of dirty documents to
/// disk and reads recoverable snapshots back.
/// </summary>
public sealed class RecoveryService
{
    private string Directory => AppPaths.RecoveryDirectory;

    private readonly Func<IReadOnlyList<RecoveryDocument>> _describeAll;
    private readonly DispatcherTimer _timer;

    public RecoveryService(Func<IReadOnlyList<RecoveryDocument>> describeAll)
    {
        _describeAll = describeAll;
        // DispatcherTimer ticks on the UI thread, so the describe callback can read editor state
        // directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) => Snapshot();
    }

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();

    /// <summary>
    /// Serialize every dirty document to disk. A document is only
    /// recoverable while it is dirty; snapshots of all other documents are
    /// removed.
    /// </summary>
    public void Snapshot()
    {
        try
        {
            var allIds = new List<string>();
            // A null result from the callback is treated as no documents, which removes every
            // existing snapshot.
            foreach (var d in _describeAll() ?? [])
            {
                // A clean document is left out of the kept ids, so its old snapshot is deleted
                // below.
                if (!d.IsDirty) continue;
                if (d.EncryptedSource)
                {
                    // Never write decrypted plaintext into the recovery
                    // directory. A placeholder lets launch know relocking is
                    // required without persisting the unlocked body.
                    RecoverySnapshotStore.WriteUnlockedPlaceholder(Directory, d.Id);
                }
                else
                {
                    RecoverySnapshotStore.Write(Directory, d.Id, d.Title, d.OriginalPath, d.Text);
                }
                // Placeholder ids are kept too, so an unlocked encrypted tab still shows up as
                // needing relock after a crash.
                allIds.Add(d.Id);
            }
            // This runs only after every write succeeds; if a write throws, stale snapshots remain
            // until the next tick.
            RecoverySnapshotStore.RemoveExcept(Directory, allIds);
        }
        catch (Exception ex)
        {
            // Snapshot runs on a timer; surface failures like a full disk or
            // revoked permissions to the diagnostics log instead of letting
            // them escape and crash the app.
            MarkdlyDiagnosticLog.Warn("save", "Recovery autosave failed; snapshot not written.", ex);
        }
    }

    public void Clear(string documentId)
    {
        // A failed removal is ignored; RemoveExcept deletes the snapshot on the next tick once the
        // document is no longer dirty.
        try { RecoverySnapshotStore.Remove(Directory, documentId); }
        catch (Exception) { }
    }

    public void Clear()
    {
        try { RecoverySnapshotStore.Clear(Directory); }
        catch (Exception) { }
    }

    /// <summary>
    /// Count placeholder snapshots left behind by encrypted tabs whose
    /// unlocked mode was not relocked before a restart.
    /// </summary>
    public int CountUnlockedNotRecovered()
    {
        // An unreadable directory reports zero, so no relock prompt is shown.
        try { return RecoverySnapshotStore.CountUnlockedPlaceholders(Directory); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Read every recoverable snapshot back from disk. Returns an empty list
    /// when the recovery directory cannot be read.
    /// </summary>
    public IReadOnlyList<PendingRecovery> TryGetPendingRecovery()
    {
        try
        {
            var pending = new List<PendingRecovery>();
            // One unreadable snapshot throws out of the loop and discards the whole list.
            foreach (var s in RecoverySnapshotStore.ReadAll(Directory))
            {
                pending.Add(new PendingRecovery(
                    s.Id,
                    s.Text,
                    new RecoverySidecar { Title = s.Title, OriginalPath = s.OriginalPath }));
            }
            return pending;
        }
        catch (Exception) { return new List<PendingRecovery>(); }
    }

    public sealed record RecoveryDocument(
        string Id,
        string Title,
        string OriginalPath,
        bool IsDirty,
        string Text,
        bool EncryptedSource = false);

    /// <summary>
    /// A recoverable snapshot read back from disk, returned by
    /// TryGetPendingRecovery. An empty sidecar OriginalPath means the
    /// document had no backing file.
    /// </summary>
    public sealed record PendingRecovery(string Id, string Text, RecoverySidecar Sidecar);

    /// <summary>
    /// Sidecar metadata paired with each snapshot.
    /// </summary>
    public sealed class RecoverySidecar
    {
        /// <summary>
        /// These defaults apply only when the sidecar is created without values;
        /// TryGetPendingRecovery always sets both.
        /// </summary>
        public string Title { get; set; } = "Untitled";
        public string OriginalPath { get; set; } = "";
    }
}
