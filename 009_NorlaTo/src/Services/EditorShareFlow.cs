namespace NorlaTo.Services;

/// <summary>How a share attempt from the editor ended.</summary>
public sealed record EditorShareOutcome(
    EditorShareResult Result,
    ShareLink? Link = null,
    string? CloudId = null,
    string? Path = null,
    string? Error = null);

/// <summary>
/// Copies a share link for the capture open in the editor. This is the decision of what the
/// share menu does, kept out of the window.
///
/// • Nothing happens unless the host can share.
/// • Anything unsaved, or not yet recorded for sync, is saved first: the link can only name
///   pixels that have reached the cloud.
/// • When the capture has no cloud id yet, uploads are kicked and the flow waits for one, up to
///   a limit, before saying the cloud is taking too long.
///
/// A failure says why. It never falls back to copying a local file.
/// </summary>
public sealed class EditorShareFlow
{
    /// <summary>How long to stand on "Uploading…" before saying the cloud is taking too long.</summary>
    public static readonly TimeSpan DefaultUploadWait = TimeSpan.FromSeconds(60);

    public const string MenuLabel = "Copy share link";
    public const string SyncOffCaption = "Turn on sync to share links";
    public const string UploadingLabel = "Uploading…";
    public const string TimedOutTitle = "Couldn't share yet.";
    public const string TimedOutBody = "Try again in a moment.";

    readonly IEditorShareHost _host;
    readonly TimeSpan _uploadWait;
    int _running;

    public EditorShareFlow(IEditorShareHost host, TimeSpan? uploadWait = null)
    {
        _host = host;
        _uploadWait = uploadWait ?? DefaultUploadWait;
    }

    /// <summary>
    /// Read through a barrier so another thread sees the flag the exchange below set or the finally
    /// cleared.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <param name="duration">How long the link should live.</param>
    /// <param name="progress">
    /// Reports the flow moving between stages, so the caller can say what is being waited for.
    /// Optional.
    /// </param>
    /// <param name="ct">
    /// Cancels the run; a cancelled run returns <see cref="EditorShareResult.Cancelled"/>.
    /// </param>
    public async Task<EditorShareOutcome> RunAsync(
        ShareLinkDuration duration,
        Action<EditorShareStage>? progress = null,
        CancellationToken ct = default)
    {
        // Checked before taking the run flag, so a sync-off answer never blocks a later run.
        if (!_host.CanShare)
            return new EditorShareOutcome(EditorShareResult.SyncOff);

        // One run at a time: the exchange tests and sets in one step, so a second entry cannot
        // slip in between while the first is suspended in an await.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return new EditorShareOutcome(EditorShareResult.Busy);

        try
        {
            if (ct.IsCancellationRequested)
                return new EditorShareOutcome(EditorShareResult.Cancelled);

            // The path is read before any save, and replaced by whatever path the save actually
            // wrote.
            var path = _host.CurrentPath;

            // A pending save is the work: the link may only name the pixels that are on screen,
            // and until the save has landed those aren't the pixels anywhere else.
            if (_host.HasUnsavedChanges || !_host.IsRecordedForSync(path))
            {
                progress?.Invoke(EditorShareStage.Saving);
                // A null result from the save means nothing reached disk, so there is nothing a
                // link could name.
                var saved = await _host.SaveAsync().ConfigureAwait(false);
                if (saved is null)
                    return new EditorShareOutcome(EditorShareResult.SaveFailed);
                path = saved;
            }

            var cloudId = _host.CloudIdFor(path);
            // No cloud id yet means the file is not yet registered remotely, so the flow waits on
            // uploads instead of failing at once.
            if (cloudId is null)
            {
                progress?.Invoke(EditorShareStage.Uploading);
                cloudId = await WaitForCloudIdAsync(path, ct).ConfigureAwait(false);
                if (cloudId is null)
                    return new EditorShareOutcome(EditorShareResult.UploadTimedOut, Path: path);
            }

            // Cancelled before a link was made: nothing was copied for the user, so the result
            // says so rather than claiming a link.
            if (ct.IsCancellationRequested)
                return new EditorShareOutcome(EditorShareResult.Cancelled, CloudId: cloudId, Path: path);

            progress?.Invoke(EditorShareStage.MakingLink);
            var made = await _host.CreateLinkAsync(cloudId, duration).ConfigureAwait(false);
            // Success needs both the Ok flag and a link value; an Ok result with no link is
            // treated as a failure.
            if (made.Ok && made.Value is { } link)
                return new EditorShareOutcome(EditorShareResult.Linked, Link: link, CloudId: cloudId, Path: path);

            // A cloud item exists, so a refusal here is the link's own failure; the error says why.
            return new EditorShareOutcome(
                EditorShareResult.LinkFailed, CloudId: cloudId, Path: path, Error: made.Error ?? TimedOutBody);
        }
        // Cancellation the caller asked for is an expected outcome, not a failure; any other
        // cancellation still surfaces as one.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new EditorShareOutcome(EditorShareResult.Cancelled);
        }
        finally
        {
            // Always cleared, on every return and throw, so a failed or cancelled run never leaves
            // the flow stuck as busy.
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Waits for this capture's cloud id, woken by each finished upload and checked at least
    /// once a second. Once the file is known to be uploaded, the library is asked once for its
    /// id rather than waiting out the whole limit.
    /// </summary>
    async Task<string?> WaitForCloudIdAsync(string path, CancellationToken ct)
    {
        // Starts at zero so the wait only returns early once an upload has released it; each
        // upload adds one count.
        var signal = new SemaphoreSlim(0);
        void OnUploaded(string _, string __) => signal.Release();
        // Subscribed before uploads are kicked, so an upload finishing straight away is not
        // missed.
        _host.Uploaded += OnUploaded;
        try
        {
            _host.KickUploads();
            var deadline = DateTime.UtcNow + _uploadWait;
            var lookedUp = false;
            while (true)
            {
                // Re-read each time: an upload may have registered this file while the last
                // iteration was waiting.
                if (_host.CloudIdFor(path) is { } id)
                    return id;

                // The lookup is asked only once per wait; if it finds nothing, the loop falls back
                // to waiting for the event or the deadline.
                if (!lookedUp && _host.IsUploaded(path))
                {
                    lookedUp = true;
                    if (await _host.FindUploadedCloudIdAsync(path).ConfigureAwait(false) is { } found)
                        return found!;
                }

                // Measured against a fixed deadline, so repeated wakes cannot stretch the total
                // wait beyond the limit.
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                    return null;

                // A wake on each upload rather than a tight poll, but never more than a second
                // between checks, so an id registered without the event is still caught.
                await signal.WaitAsync(
                    remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), ct)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Unsubscribed in every case so a finished wait leaves no handler releasing a
            // semaphore nobody reads.
            _host.Uploaded -= OnUploaded;
        }
    }
}
