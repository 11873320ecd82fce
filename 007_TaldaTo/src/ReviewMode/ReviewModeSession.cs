using System.Globalization;
using System.Linq;

namespace TaldaTo.ReviewMode;

/// <summary>
/// One person's Review Mode session: the draft, the window it attaches to, the capture,
/// the file, and the send.
///
/// It is the one place these pieces meet, so it is the one place their mistakes would live.
/// <list type="bullet">
/// <item>drafts are keyed to accounts, because a sign-out followed by a sign-in as someone
/// else is exactly when a stale draft would otherwise attach to the wrong person.</item>
/// <item>sending reads the draft and the capture once, at the moment it starts. The composer is
/// disabled while it runs, so nothing can change underneath — taking them as values is how that
/// stops being an assumption.</item>
/// </list>
/// </summary>
public sealed class ReviewModeSession
{
    private ReviewNotice? notice;

    public ReviewModeSession()
    {
    }

    /// <summary>
    /// The session the app shares.
    /// </summary>
    public static ReviewModeSession Shared { get; } = new ReviewModeSession();

    /// <summary>How long a change waits before it is rewritten, so typing is not on the disk.</summary>
    public static TimeSpan SaveDelay { get; } = TimeSpan.FromMilliseconds(500);

    // MARK: - Wiring
    //
    // The app hands over what it cannot know — how it logs, how it renders, where its
    // settings live — and nothing else.

    public ReviewModeService? Service { get; private set; }
    public ReviewModeConfiguration? Configuration { get; private set; }
    public IReviewModeContext? Context { get; private set; }
    public IReviewWindowHost? Host { get; private set; }
    public ReviewDraftStore? Store { get; private set; }

    /// <summary>
    /// The form being written. Each change is saved a short while after it is made.
    /// </summary>
    public ReviewDraft Draft
    {
        get => draft;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Setting an equal draft is a no-op, so redraws that write back the same value never
            // start a save.
            if (draft.Equals(value))
                return;

            draft = value;
            ScheduleSave();
            RaiseChanged();
        }
    }
    private ReviewDraft draft = new();

    /// <summary>
    /// What the window asks of Review Mode right now. The window reads this rather than
    /// keeping its own cases, so the two cannot drift apart: one truth, one place to listen.
    /// </summary>
    public ReviewPresentation Presentation
    {
        get => presentation;
        set
        {
            if (presentation == value)
                return;

            presentation = value;
            RaiseChanged();
        }
    }
    private ReviewPresentation presentation = ReviewPresentation.None;

    /// <summary>What to go back to when picking ends, since the default sheet may not be the way it was opened.</summary>
    private ReviewPresentation presentationBeforePins = ReviewPresentation.None;
    public Guid? PinningWindowId { get; private set; }
    public bool IsSending { get; private set; }
    public ReviewNotice? Notice
    {
        get => notice;
        set
        {
            if (Equals(notice, value))
                return;

            notice = value;
            RaiseChanged();
        }
    }

    /// <summary>How many still-loading picked pictures the empty state should reserve a slot for.</summary>
    public int PendingImages { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? ShowsControlChanged;

    private TimeProvider clock = TimeProvider.System;
    private Action<string> log = _ => { };
    private readonly List<Task> imageTasks = [];

    public Task? SendTask { get; private set; }

    internal Func<ReviewImage, string, ReviewAttachment?>? Encoder { get; set; }
    internal Func<ReviewImage, (byte[] Bytes, string Mime)?>? PastedEncoder { get; set; }

    public void Start(
        TaldaToManager manager,
        ReviewModeConfiguration configuration,
        IReviewModeContext context,
        IReviewWindowHost host)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(context);

        // A second Start is ignored. Service is assigned last, so a Start that throws part way
        // through leaves Service null.
        if (Service is not null)
            return;

        // Without a logger of the app's own, Review Mode writes to the account manager's log.
        var logger = manager.ReviewModeLogger;
        var log = configuration.Log is null
            ? (Action<string>)(detail =>
                LanvabexLog.Event(logger, LanvabexLogLevel.Info, "review_mode",
                    new Dictionary<string, string?>(StringComparer.Ordinal)
                        { ["detail"] = detail }))
            : Safe(configuration.Log);
        var service = new ReviewModeService(
            new TaldaToReviewTransport(manager),
            new ReviewShownSetting(configuration.SettingsPath),
            null);

        Start(service, configuration, context, host, log, SynchronizationContext.Current);

        // The service is told whenever the signed-in account changes.
        manager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TaldaToManager.CurrentState)
                or nameof(TaldaToManager.Account))
                Track();
        };
        Track();

        // Marshalled because a sign-in can land on a background thread and the service is UI state.
        void Track()
        {
            // When AccountFor returns false, nothing is posted, and the service keeps the last
            // account it was told about.
            if (AccountFor(manager.CurrentState, manager.Account?.TaldaToId, out var id))
                Post(() => Service?.AccountDidChange(id));
        }
    }

    /// <summary>
    /// Which account the service is told to attach to: none while signed out, the account's id
    /// while signed in - and a signed-in account with no id in it is not reported at all.
    /// </summary>
    public static bool AccountFor(TaldaToManager.State state, string? accountId, out string? id)
    {
        id = null;
        switch (state)
        {
            case TaldaToManager.State.SignedOut:
                // Signed out is reported with a null id.
                return true;
            case TaldaToManager.State.SignedIn:
            case TaldaToManager.State.TermsUpdate:
                if (!string.IsNullOrEmpty(accountId))
                {
                    id = accountId;
                    return true;
                }
                return false;
            // Any other state is never reported.
            default:
                return false;
        }
    }

    internal void Start(
        ReviewModeService service,
        ReviewModeConfiguration configuration,
        IReviewModeContext context,
        IReviewWindowHost host,
        Action<string>? log = null,
        SynchronizationContext? ui = null,
        TimeProvider? clock = null)
    {
        Configuration = configuration;
        Context = context;
        Host = host;
        this.ui = ui;
        this.clock = clock ?? TimeProvider.System;
        // Whichever logger is chosen is wrapped, so logging can never throw out of a handler.
        this.log = Safe(log ?? configuration.Log ?? (_ => { }));

        service.Log = this.log;
        service.OnSignedOut = ClearAtSignOut;
        service.OnAccountChanged = AdoptDraft;
        service.Changed += (_, _) => Post(NotifyShowsControl);
        if (context is not null)
            context.IsAppCoveredChanged += (_, _) => Post(NotifyShowsControl);

        var store = new ReviewDraftStore(configuration.DraftDirectory);

        // Stated once here rather than in every catch below, so the many ways of failing are one
        // parameter at each call: the catch still cannot tell why a write failed, but it now says
        // THAT it failed.
        var logLine = this.log;
        // Store failures reach the same safe logger, so a throwing app logger cannot break a save.
        store.OnFailure = (message, _) => logLine(message);
        Store = store;


        try
        { if (store.Load() is { } loaded) draft = loaded; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Starting fresh beats not starting, but the loss gets a line. Clearing is best effort too -
            // a file it cannot remove is handled when the next write replaces it.
            this.log("review draft unreadable; starting fresh");
            // A failure to clear is swallowed. The session still starts, with an empty draft.
            try { store.Clear(); }
            catch (Exception clearError) when (clearError is not OutOfMemoryException) { }
        }

        // Assigned last, because whether there is a service is how it is checked that there is not.
        Service = service;
        NotifyShowsControl();
    }

    public string AppName => Configuration?.AppName ?? "the app";

    /// <summary>A logger that cannot throw, because it is called from inside handlers that must not.</summary>
    internal static Action<string> Safe(Action<string> log) => line =>
    {
        try { log(line); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    };

    /// <summary>Whether the button shows for the person right now.</summary>
    public bool ShowsControl => ReviewControlRule.IsShown(
        Service?.IsEligible ?? false, Service?.IsShownSetting ?? false, Context?.IsAppCovered ?? false);

    /// <summary>Whether the person is on the team.</summary>
    public bool IsTeam => Service?.IsTeam ?? false;

    public void AppDidBecomeActive() => Service?.AppDidBecomeActive();

    // MARK: - Presentation

    public void OpenFromButton(Guid windowId) => Open(ReviewPresentation.Popover(windowId));
    public void OpenFromMenu(Guid? windowId) => Open(ReviewPresentation.Sheet(windowId));

    private void Open(ReviewPresentation how)
    {
        // Opening does nothing while the control is hidden, even when it is asked for from the
        // menu.
        if (!ShowsControl)
            return;

        // A filed card is dismissed by opening the form again. Not while a send is in
        // flight, because the card that send shows is the result of exactly this submission.
        if (Notice is ReviewNotice.Filed && !IsSending)
            Notice = null;

        // A window is captured when the form opens on it, unless it is already the one shown,
        // so a redraw of the same sheet keeps the frame the person saw. Opening on no window
        // drops the old frame.
        if (how.WindowId is { } id && !IsSending && Presentation.WindowId != id)
            TakeSnapshot(id);

        // Opening on no window drops any stored frame, so a later send captures fresh.
        if (how.WindowId is null && !IsSending)
            snapshot = null;

        Presentation = how;
    }

    public void Close()
    {
        // A pending save is written NOW rather than cancelled, because "closed without
        // sending" is not "changed my mind". Cancelling would throw away the last typing
        // whenever closing ran inside the save delay.
        FlushSave();
        Presentation = ReviewPresentation.None;

        // Mid-send the frame is kept, because the send is still using it.
        if (!IsSending)
            snapshot = null;
    }

    /// <summary>
    /// The masked frame of the window the form is about, taken when the form opened on it.
    /// </summary>
    private (Guid WindowId, ReviewWindowSnapshot Image)? snapshot;

    private void TakeSnapshot(Guid windowId)
    {
        var image = Capture(windowId);
        // A failed capture leaves no frame, so the send tries again at that point.
        snapshot = image is null ? null : (windowId, image);
    }

    /// <summary>
    /// The content of a window, with what is sensitive IN it blacked out.
    /// </summary>
    private ReviewWindowSnapshot? Capture(Guid windowId)
    {
        var host = Host;
        if (host == null) return null;

        // With no context, or no window found, the capture is taken with no redactions.
        IReadOnlyList<ReviewRedaction> redactions = System.Array.Empty<ReviewRedaction>();
        if (Context != null)
        {
            var window = host.Window(windowId);

            // If a window exists but its regions cannot be fetched, there is NO image: a
            // window snapshot simply left out would be an unmasked capture.
            if (window != null)
                try { redactions = Context.Redactions(window); }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    log("review redactions failed; no window image");
                    return null;
                }

        }

        return host.Snapshot(windowId, redactions);
    }

    // MARK: - Pins

    public bool CanStartPinMode =>
        !IsSending
        && Draft.Pins.Count < ReviewModeLimit.MaxPins
        && Presentation.WindowId is { } id
        && (Host?.HasWindow(id) ?? false);

    public void StartPinMode()
    {
        // Checked again here because the state can change between the button being drawn and the
        // tap.
        if (!CanStartPinMode || PinningWindowId is not null || Presentation.WindowId is not { } windowId || Host is not { } host)
            return;

        presentationBeforePins = Presentation;
        // No sheet layering above the coloured screen. The composer disappears rather
        // than going behind the overlay the way its own sheet did: behind, it would be
        // invisible and alone, which reads as a crash rather than a step away. It comes
        // back exactly as it was; selecting does not need it, so nothing is lost.
        Presentation = ReviewPresentation.None;
        PinningWindowId = windowId;
        RaiseChanged();

        // A host that cannot begin pin mode is treated like a closed window, so the composer state
        // is reset rather than left hidden.
        if (!host.BeginPinMode(windowId, Draft.Pins))
            WindowDidClose(windowId);
    }

    public void EndPinMode()
    {
        if (PinningWindowId is null)
            return;
        Host?.EndPinMode();
        PinningWindowId = null;

        var returnTo = presentationBeforePins;
        presentationBeforePins = ReviewPresentation.None;

        // Back to the same window, with the same contents. If that window closed while
        // picking, stay shut — the pins made are already saved.
        if (returnTo.WindowId is { } windowId && (Host?.HasWindow(windowId) ?? false))
        {
            TakeSnapshot(windowId);
            Presentation = returnTo;
        }
        else
        {
            Presentation = ReviewPresentation.None;
            // Back to no presentation at all is a LEAVE of the composer, so it must save
            // too: otherwise backing out of pin mode can forget a form that a few seconds
            // of saving would have kept.
            FlushSave();
        }
        RaiseChanged();
    }

    public void DropPin(double x, double y)
    {
        if (PinningWindowId is not { } windowId || Host is not { } host)
            return;
        // Twenty pins is the same limit CanStartPinMode uses.
        if (Draft.Pins.Count >= ReviewModeLimit.MaxPins)
        {
            host.FlashPinMode(ReviewModeLimit.TooManyPins.Message);
            return;
        }

        // What lies under the point is described by the host, by the app's own rules for pins.
        var target = host.Describe(x, y, windowId, ReviewPinRules.From(Context));
        Draft = Draft with { Pins = [.. Draft.Pins, ReviewPin.At(x, y, target)] };
        host.UpdatePinMode(Draft.Pins);
    }

    public void RemovePin(Guid id)
    {
        if (IsSending)
            return;

        Draft = Draft with { Pins = Draft.Pins.Where(p => p.Id != id).ToList() };
    }

    public void SetPinText(Guid id, string text)
    {
        if (IsSending)
            return;

        Draft = Draft with { Pins = Draft.Pins.Select(p => p.Id == id ? p with { Text = text ?? "" } : p).ToList() };
    }

    public void SetTitle(string title)
    {
        if (IsSending)
            return;
        Draft = Draft with { Title = title ?? "" };
    }

    public void SetText(string text)
    {
        if (IsSending)
            return;
        Draft = Draft with { Text = text ?? "" };
    }

    public void SetKind(ReviewKind kind)
    {
        if (!IsSending)
            Draft = Draft with { Kind = kind };
    }

    public void SetLane(ReviewLane lane)
    {
        if (!IsSending)
            Draft = Draft with { Lane = lane };
    }

    // MARK: - Window lifecycle

    /// <summary>
    /// The window a presentation points at has closed. The host reported it.
    /// </summary>
    public void WindowDidClose(Guid id)
    {
        // Pin mode goes first: once the window is gone the screen it was marking
        // must not be left blacked out behind the app.
        if (PinningWindowId == id)
        {
            Host?.EndPinMode();
            PinningWindowId = null;
            presentationBeforePins = ReviewPresentation.None;
            Presentation = ReviewPresentation.None;
            // Savable here as everywhere else a form can be abandoned — a pin abandoned
            // a moment after the last edit must not take that edit with it.
            FlushSave();
        }

        // The saved way back is cleared too, so ending pin mode later cannot reopen on a closed
        // window.
        if (presentationBeforePins.WindowId == id)
            presentationBeforePins = ReviewPresentation.None;

        if (Presentation.WindowId == id)
        {
            // The draft stays; only the window it pointed at has gone.
            Presentation = ReviewPresentation.None;
            FlushSave();
        }

        // A frame of the closed window is dropped, so it cannot be sent as another window's image.
        if (snapshot is { WindowId: var snapId } && snapId == id)
            snapshot = null;

        RaiseChanged();
    }

    // MARK: - Attachments

    /// <summary>Whether one more picture would stay within the five the form allows.</summary>
    public bool CanAddImage => !IsSending && Draft.Images.Count + PendingImages < 5;

    /// <summary>
    /// A picture read off the clipboard while the sheet is open is added just as if it had
    /// been chosen from a file — same limits, same working folder, same files afterwards.
    /// </summary>
    public bool AddPastedImage(ReviewImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (IsSending || Store is null)
            return false;
        if (!CanAddImage)
        {
            Notice = new ReviewNotice.Failed(ReviewModeLimit.TooManyAttachments.Message);
            return false;
        }

        var encode = PastedEncoder ?? DefaultPastedEncoder();
        if (encode is null)
            return false;

        // The count goes up before the work starts, so CanSend is already false while the picture
        // is being encoded.
        PendingImages++;
        RaiseChanged();
        imageTasks.Add(AddPastedImageAsync(image, encode));
        return true;
    }

    private async Task AddPastedImageAsync(ReviewImage image,
        Func<ReviewImage, (byte[] Bytes, string Mime)?> encode)
    {
        (byte[] Bytes, string Mime)? encoded = null;
        try
        {
            encoded = await Task.Run(() => encode(image));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log("review picture encode failed");
        }
        finally
        {
            // The slot is released even when encoding throws, so a failed picture can never hold
            // back CanSend or CanAddImage for good. The change is raised further down, after the
            // draft is updated.
            PendingImages--;
        }

        // A picture is added only when it was both encoded and stored. When either step fails, the
        // only trace is the log line or nothing.
        if (encoded is { } made && Store?.AddImage(made.Bytes, made.Mime) is { } saved)
        {
            Draft = Draft with { Images = [.. Draft.Images, saved] };
            // Pictures are written at once rather than after the delay, because the draft now
            // names a file that already exists on disk.
            FlushSave();
        }

        RaiseChanged();
    }

    /// <summary>
    /// Removes one added picture from the form.
    /// </summary>
    public void RemoveImage(Guid id)
    {
        if (IsSending)
            return;
        Draft = Draft with { Images = Draft.Images.Where(i => i.Id != id).ToList() };
        FlushSave();
    }

    internal async Task WaitForImagesAsync()
    {
        // The list is copied and emptied before waiting. Tasks added while this runs are not
        // waited for here; they are picked up by the next call.
        var pending = imageTasks.ToArray();
        imageTasks.Clear();
        foreach (var task in pending)
            await task;
    }

    // MARK: - Send

    /// <summary>
    /// A send needs a body and a title within their limits, no picture still loading, and
    /// nothing else running. Two sends MUST NOT run at once; a second call while sending is
    /// ignored, so this state is the whole of that safeguard.
    /// </summary>
    public bool CanSend
    {
        get
        {
            if (IsSending || PendingImages != 0)
                return false;
            var body = Draft.BodyForSending;
            // The body must have non-space text and be at most 20000 characters. The title may be
            // empty, but at most 200 characters.
            return !string.IsNullOrWhiteSpace(body) && body.Length <= ReviewModeLimit.MaxBodyCharacters
                && !(Draft.Title.Length > ReviewModeLimit.MaxTitleCharacters);
        }
    }

    /// <summary>
    /// Starts a send: screenshot, then POST, then reconcile. Returns once the send is
    /// in flight.
    /// </summary>
    public void Send()
    {
        if (!CanSend || Service is not { } service || Configuration is not { } configuration || Store is not { } store)
            return;
        IsSending = true;
        Notice = null;
        RaiseChanged();

        // Everything the send needs is read once, here on the UI thread, and never again:
        // the draft could not change anyway while the composer is disabled, but taking it as
        // a value is what makes that true rather than assumed.
        var sent = Draft;
        var windowId = Presentation.WindowId;

        // Only the first five pictures are sent.
        var images = sent.Images.Take(ReviewModeLimit.MaxPastedImages).ToList();
        // The number of crops comes from both the picture count and the pin count, so both are
        // fixed here, before the send leaves the UI thread.
        var crops = ReviewAttachmentPlan.Crops(images.Count, sent.Pins.Count);

        ReviewCaptured? captured = null;
        // The frame taken when the form opened on this window is the one the pins were
        // placed against, so it is used when there is one; otherwise the window is captured now.
        ReviewWindow? window = null;
        if (windowId is { } redrawnOn && Host is { } host)
        {
            window = host.Window(redrawnOn);
            // The stored frame is reused only when it was taken of this same window. A frame from
            // another window is never sent in its place.
            var frame = snapshot is { WindowId: var snapId } && snapId == redrawnOn ? snapshot.Value.Image : null;
            // If there is no stored frame, the window is captured now through the same masking
            // path. When that capture returns null, the send goes ahead with no window image at
            // all.
            frame ??= Capture(redrawnOn); // already masked
            captured = frame != null
                ? host.Render(frame, sent.Pins, crops)
                : null;
            if (captured is null)
                log("window capture failed; sending without it");
        }

        // The captured frame's own size when there is one, else the window's.
        (double Width, double Height)? windowSize = captured != null
            ? (captured.WindowWidth, captured.WindowHeight)
            : windowId is { } sized ? Host?.WindowSize(sized) : null;

        // Asked on the UI thread, before anything leaves it. A context that cannot be asked
        // leaves only the app's own lines.
        IReadOnlyList<ReviewContextLine> context = [];
        // The window may be null here, when there was no window or no host.
        try { context = Context?.ContextLines(window) ?? []; }
        catch (Exception e) when (e is not OutOfMemoryException) { log("review context lines failed"); }

        // The client's channel, read on the UI thread.
        var channel = configuration.Channel();
        var system = ReviewPlatform.System;
        var lines = ReviewContextBuilder.Lines(
            configuration.AppName, configuration.Version, channel, system, windowSize, context);

        var pastedFiles = images
            .Select(p => (Path: store.ImagePath(p), p.MimeType, p.FileExtension))
            .ToList();
        var encoder = Encoder ?? DefaultEncoder();

        SendTask = SendAsync(service, configuration, sent, captured, pastedFiles, encoder, lines, channel, system);
    }

    private async Task SendAsync(
        ReviewModeService service, ReviewModeConfiguration configuration, ReviewDraft sent,
        ReviewCaptured? captured, List<(string Path, string Mime, string Extension)> pastedFiles,
        Func<ReviewImage, string, ReviewAttachment?>? encoder,
        IReadOnlyList<ReviewContextLine> lines, string channel, string system)
    {
        try
        {
            // CPU-bound re-encode work stays off the UI thread.
            // An attachment that no longer fits or that cannot be read is left out rather
            // than failing the send: the text and whatever is still sendable are the point.
            var attachments = await Task.Run(() => Attachments(captured, pastedFiles, encoder));

            var submission = new ReviewSubmission
            {
                Body = sent.BodyForSending,
                Title = sent.Title.Length == 0 ? null : sent.Title,
                Kind = sent.Kind,
                Lane = service.IsTeam ? sent.Lane : null,
                App = configuration.AppSlug,
                Version = configuration.Version,
                Channel = channel,
                System = system,
                Context = ReviewContextBuilder.Json(lines),
                Pins = sent.PayloadPins,
                Attachments = attachments,
            };

            var filed = await service.SubmitAsync(submission);

            // Confirmed. Clear only what was actually sent: anything added while the
            // upload was in flight belongs to the next form, and its file must survive.
            draft = Draft.AfterSending(sent);
            if (draft.IsEmpty)
                Store?.Clear();
            else
                FlushSave();
            snapshot = null;
            Notice = new ReviewNotice.Filed(filed, submission.Attachments.Count);
        }
        catch (ReviewModeError error) when (error.Kind == ReviewModeErrorKind.ReviewModeOff)
        {
            // When Review Mode has been turned off, the form is saved and closed without a notice.
            FlushSave();
            Presentation = ReviewPresentation.None;
        }
        catch (ReviewModeError error)
        {
            Notice = new ReviewNotice.Failed(error.MessageFor(configuration.AppName));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any error the service does not name is shown as the generic server message.
            Notice = new ReviewNotice.Failed(ReviewModeError.Server(0).MessageFor(configuration.AppName));
        }
        finally
        {
            // Runs on every path, so sending can never stay stuck on.
            IsSending = false;
            RaiseChanged();
        }
    }

    /// <summary>
    /// The master screenshot first, then the pasted pictures, then the pin crops — and never
    /// more than six. Unreadable pasted files are skipped; the window capture is encoded on
    /// the thread that called this.
    /// </summary>
    internal static IReadOnlyList<ReviewAttachment> Attachments(
        ReviewCaptured? captured, IReadOnlyList<(string Path, string Mime, string Extension)> pasted,
        Func<ReviewImage, string, ReviewAttachment?>? encoder)
    {
        var result = new List<ReviewAttachment>();

        if (captured is null || encoder is null)
        {
            foreach (var (path, mime, extension) in pasted)
            {
                var bytes = ReadFileOrNull(path);
                if (bytes is not null)
                    result.Add(new ReviewAttachment($"pasted-{result.Count + 1}.{extension}", mime, bytes));
            }

            // Never more than six attachments leave, whichever branch runs. Without a capture,
            // names follow their position in the list, so two readable files become pasted-1 and
            // pasted-2.
            return result.Take(ReviewModeLimit.MaxAttachments).ToList();
        }

        // Names count the entries already in the list. With the window image present, the first
        // pasted file is pasted-1. If the window image does not encode, the first pasted file is
        // pasted-0.
        if (encoder(captured.Window, "window") is { } namedWindow)
            result.Add(namedWindow);

        // Pasted files
        foreach (var (path, mime, extension) in pasted)
        {
            var bytes = ReadFileOrNull(path);
            if (bytes is not null)
                result.Add(new ReviewAttachment(
                    "pasted-" + result.Count.ToString(CultureInfo.InvariantCulture) + "." + extension, mime, bytes));
        }

        // Crops
        foreach (var (name, crop) in captured.Crops)
            if (encoder(crop, name) is { } namedAttachment)
                result.Add(namedAttachment);

        // The window image and pasted files come before the crops, so the cap of six drops crops
        // first. For example, a window image, three pasted files and four crops send only the
        // first two crops.
        return result.Take(ReviewModeLimit.MaxAttachments).ToList();
    }

    /// <summary>
    /// The default encoder, from the host's codec. Null until a host with a codec is attached.
    /// </summary>
    private Func<ReviewImage, string, ReviewAttachment?>? DefaultEncoder() =>
        Host?.Codec is { } codec ? (image, name) => ReviewImageEncoder.Attachment(image, name, codec) : null;

    private Func<ReviewImage, (byte[] Bytes, string Mime)?>? DefaultPastedEncoder() =>
        Host?.Codec is { } codec ? image => ReviewImageEncoder.Encode(image, codec, ReviewModeLimit.MaxAttachmentBytes) : null;

    // MARK: - Saving

    private CancellationTokenSource? saveCancel;

    private void ScheduleSave()
    {
        // Each change cancels the save waiting before it. Three edits inside 500 ms therefore
        // produce one write, 500 ms after the last edit.
        saveCancel?.Cancel();
        var source = new CancellationTokenSource();
        saveCancel = source;
        _ = SaveLaterAsync(source.Token);
    }

    private async Task SaveLaterAsync(CancellationToken ct)
    {
        try { await Task.Delay(ReviewModeSession.SaveDelay, clock, ct); }
        catch (OperationCanceledException) { return; }

        // The token is checked again after posting, because a FlushSave or a newer change may
        // cancel it between the delay ending and this running on the UI thread.
        Post(() => { if (!ct.IsCancellationRequested) FlushSave(); });
    }

    public void FlushSave()
    {
        // Cancelling here stops a delayed save from firing after this write and writing the same
        // draft a second time.
        saveCancel?.Cancel();
        saveCancel = null;
        Store?.Save(Draft);
    }

    private void AdoptDraft(string accountId)
    {
        // A draft belonging to nobody was started here; one belonging to someone else is
        // from a different sign-in and starts again. Discarding it means the picked files
        // go too, which is the right outcome - they belonged to a name that was about to
        // be replaced.
        if (Draft.AccountId is { } owner && owner != accountId)
        {
            // The file is cleared before the new draft is set directly. No save is scheduled for
            // the empty draft, and the pending save of the old one is cancelled.
            Store?.Clear();
            draft = new ReviewDraft { AccountId = accountId };
            saveCancel?.Cancel();
            RaiseChanged();
        }
        else if (Draft.AccountId is null)
        {
            // Going through the setter schedules a save, so a draft that had no owner gets one on
            // disk.
            Draft = Draft with { AccountId = accountId };
        }
    }

    /// <summary>
    /// Sign-out: the form, its file, the notice and what is shown are all dropped, so a
    /// sign-back-in as someone else starts clean.
    /// </summary>
    private void ClearAtSignOut()
    {
        // Pin mode is torn down before anything else, or the screen stays blacked out with
        // the cursor hidden on a window that no longer exists.
        if (PinningWindowId is not null)
            EndPinMode();
        Presentation = ReviewPresentation.None;
        snapshot = null;
        // Fields are set directly so the whole reset raises a single change at the end.
        notice = null;
        draft = new ReviewDraft();
        saveCancel?.Cancel();
        saveCancel = null;
        Store?.Clear();
        RaiseChanged();
    }

    private SynchronizationContext? ui;

    private void Post(Action action)
    {
        // With no UI context, or when already on it, the action runs at once. Only calls from
        // another thread are queued.
        if (ui is null || SynchronizationContext.Current == ui)
            action();
        else
            ui.Post(_ => action(), null);
    }

    private void NotifyShowsControl()
    {
        var shows = ShowsControl;
        // When the control disappears, the open form closes unless a send is running; that send
        // still needs the form and frame.
        if (!shows && Presentation.IsShown && !IsSending)
            Close();

        lastShowsControl = shows;
        ShowsControlChanged?.Invoke(this, EventArgs.Empty);
        RaiseChanged();
    }

    /// <summary>Reported so a test can see what the last change said.</summary>
    private bool lastShowsControl;
    internal bool LastShowsControl => lastShowsControl;

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    internal static ReviewModeSession NewForTests() => new();

    /// <summary>
    /// Reads a file's bytes, or null when it has disappeared or cannot be read.
    /// </summary>
    internal static byte[]? ReadFileOrNull(string path)
    {
        // Only file-access errors become null. Any other exception reaches the caller.
        try { return File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
