using System.IO;
using TalviDex;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Crash recovery for the GTK app: every 30 s (on the UI thread, through <see cref="UiTimer"/>)
/// the dirty documents are written to the recovery folder, and the next launch reads them back.
/// Each snapshot records why it was taken, so a launch can tell a crash from a deliberate quit.
/// Unlocked encrypted documents only ever leave a placeholder, never their text.
/// </summary>
public sealed class RecoveryService
{
    /// <summary>Reasons recorded with the archive; only autosaves mean the process ended unplanned.</summary>
    public const string AutosaveReason = "autosave";
    public const string QuitReason = "quit";
    public const string UpdateReason = "update_restart";

    private readonly Func<IReadOnlyList<RecoveryDocument>> _describeAll;
    private readonly string _directory;
    private readonly UiTimer _timer = new();

    public RecoveryService(Func<IReadOnlyList<RecoveryDocument>> describeAll, string? directory)
    {
        _describeAll = describeAll;
        _directory = directory ?? AppPaths.RecoveryDirectory;
        _timer.Interval = TimeSpan.FromSeconds(30);
        _timer.Tick += () => Snapshot(AutosaveReason);
    }

    public bool IsStarted { get; private set; }

    public void Start()
    {
        IsStarted = true;
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        IsStarted = false;
    }

    /// <summary>The last snapshot when the app quits with unsaved documents the user kept.</summary>
    public void SnapshotForQuit() => Snapshot(QuitReason);

    /// <summary>A snapshot before an update restart; false when it could not be written.</summary>
    public bool SnapshotNow() => Snapshot(UpdateReason);

    /// <summary>Only a snapshot left by an autosave (or an unreadable reason) counts as a crash.</summary>
    public static bool IsDeliberate(string? reason) => reason is QuitReason or UpdateReason;

    public void ClearDocument(string documentId)
    {
        try { RecoverySnapshotStore.Remove(_directory, documentId); }
        catch (Exception) { }
    }

    public void Clear()
    {
        try
        {
            RecoverySnapshotStore.Clear(_directory);
            File.Delete(ReasonPath);
        }
        catch (Exception) { }
    }

    /// <summary>The archived documents with the reason of the snapshot that left them.</summary>
    public IReadOnlyList<RecoveredDocument> ReadRecovered()
    {
        try
        {
            var reason = ReadReason();
            return RecoverySnapshotStore.ReadAll(_directory)
                .Select(s => new RecoveredDocument(s.Id, s.Text, string.IsNullOrEmpty(s.OriginalPath) ? null : s.OriginalPath, reason))
                .ToList();
        }
        catch (Exception) { return []; }
    }

    /// <summary>One reason per placeholder left by an unlocked encrypted document.</summary>
    public IReadOnlyList<string> UnlockedMarkerReasons()
    {
        try { return Enumerable.Repeat(ReadReason(), RecoverySnapshotStore.CountUnlockedPlaceholders(_directory)).ToList(); }
        catch (Exception) { return []; }
    }

    private string ReasonPath => Path.Combine(_directory, "reason");

    private string ReadReason()
    {
        try { return File.Exists(ReasonPath) ? File.ReadAllText(ReasonPath).Trim() : AutosaveReason; }
        catch (IOException) { return AutosaveReason; }
    }

    /// <summary>
    /// Dirty documents are written, everything else in the folder removed. Failures go to the
    /// diagnostics log instead of escaping the timer.
    /// </summary>
    private bool Snapshot(string reason)
    {
        try
        {
            var keep = new List<string>();
            foreach (var d in _describeAll() ?? [])
            {
                if (!d.IsDirty) continue;
                if (d.EncryptedSource)
                    RecoverySnapshotStore.WriteUnlockedPlaceholder(_directory, d.Id);
                else
                    RecoverySnapshotStore.Write(_directory, d.Id, Path.GetFileName(d.Path ?? "") is { Length: > 0 } n ? n : "Untitled", d.Path ?? "", d.Text);
                keep.Add(d.Id);
            }
            RecoverySnapshotStore.RemoveExcept(_directory, keep);
            if (keep.Count > 0)
            {
                Directory.CreateDirectory(_directory);
                File.WriteAllText(ReasonPath, reason);
            }
            return true;
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "Recovery snapshot failed; snapshot not written.", ex);
            return false;
        }
    }
}
