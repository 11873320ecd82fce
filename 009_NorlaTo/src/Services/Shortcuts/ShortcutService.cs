using NorlaTo.Utilities;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// The app's global shortcuts. Two actions today, each with its own registration, its own X11 grab and its own portal
/// shortcut; this class registers them all and tracks each one's status. Thread rules: the registration task owns its
/// objects, status is published through <see cref="StatusChanged"/> (the view marshals it onto the main loop), and the read
/// methods only ever hand back a snapshot.
/// </summary>
internal sealed class ShortcutService : IDisposable
{
    /// <summary>One action's registration. ReadCombo is a getter, called on the shortcut task, so a save reaches the next apply
    /// with no extra wiring.</summary>
    internal sealed record Registration(ShortcutAction Action, Func<string> ReadCombo, Action OnPressed);

    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan WaitingNoticeDelay = TimeSpan.FromMilliseconds(1500);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<string, string> _env;
    private readonly List<Slot> _slots;
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _pending;
    private int _generation;
    private int _disposed;

    private PortalGlobalShortcut? _portal;

    public ShortcutService(IReadOnlyList<Registration> registrations, Func<string, string>? env = null)
    {
        _env = env ?? Environment.GetEnvironmentVariable;
        var appImage = _env("APPIMAGE");
        var deb = DebLauncher.Resolve(appImage);
        _slots = registrations.Select(registration =>
            new Slot(registration, ShortcutPlatform.ActionCommand(registration.Action, deb, appImage, Environment.ProcessPath, File.Exists))).ToList();
    }

    /// <summary>
    /// An action that was never registered throws instead of returning null, so a wrong id shows up
    /// right away.
    /// </summary>
    private Slot SlotFor(ShortcutAction action) => _slots.FirstOrDefault(s => s.Action.Id == action.Id)
        ?? throw new ArgumentException("Not registered: " + action.Id, nameof(action));

    /// <summary>An action's live status, for the settings view to render. A snapshot, never a live borrow.</summary>
    public TextShortcutStatus Status(ShortcutAction action) => Volatile.Read(ref SlotFor(action).Status);

    /// <summary>What pressing the registered key runs when the app isn't running: the same program a desktop shortcut would
    /// launch, with the action's flag. Null when it can't be worked out.</summary>
    public string? DesktopCommand(ShortcutAction action) => SlotFor(action).DesktopCommand;

    /// <summary>Registers every action's combo, asynchronously. Safe to call more than once.</summary>
    public void Start() => Reapply();

    /// <summary>A combo changed: re-register one or more actions with their new keys.</summary>
    public void ComboChanged() => Reapply();

    private void Reapply()
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        // Each apply takes a new generation number. Any older apply still running sees IsCurrent
        // turn false and stops writing status, so a slow registration can never overwrite the
        // result of a newer one.
        var generation = Interlocked.Increment(ref _generation);
        // The source is linked to the lifetime token, so Dispose also cancels an apply that is
        // waiting on the gate or on the portal.
        var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The swap makes this apply's token source the pending one, and the previous one is
        // cancelled. Finish may already have disposed the previous source, so
        // ObjectDisposedException is ignored.
        var previous = Interlocked.Exchange(ref _pending, pending);
        try { previous?.Cancel(); }
        catch (ObjectDisposedException) { }

        _ = Task.Run(() => ApplyAsync(generation, pending));
    }

    private bool IsCurrent(int generation) => generation == Volatile.Read(ref _generation) && Volatile.Read(ref _disposed) == 0;

    private async Task ApplyAsync(int generation, CancellationTokenSource pending)
    {
        // The gate lets only one apply, desktop-shortcut write or X11 teardown run at a time.
        // Slots, grabs and _portal are touched only while it is held. A cancelled wait skips
        // Release, because the gate was never taken.
        try { await _gate.WaitAsync(pending.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { Finish(pending); return; }

        try
        {
            // A newer Reapply may have run while this one waited on the gate; the newest apply
            // does the work.
            if (!IsCurrent(generation)) return;

            // Parse every action's combo first. Parsing needs no desktop at all, so a combo that can't be used is reported
            // even when no desktop is found.
            var wanted = new List<(Slot Slot, HotkeyCombo Combo)>();
            foreach (var slot in _slots)
            {
                var combo = slot.Registration.ReadCombo();
                if (!HotkeyCombo.TryParse(combo, out var parsed, out var problem))
                {
                    // The combo is unusable, so this slot's old X11 grab is released and the
                    // previous key stops firing the action. The connection itself is kept for
                    // reuse.
                    ReleaseX11(slot);
                    Log.Info($"{slot.Action.Id} shortcut: not registered, the combo can't be used ({problem}).", "hotkey");
                    SetStatus(slot, new(TextShortcutState.NotActive, TextShortcutCopy.ForProblem(problem, combo, parsed),
                        DesktopShortcutOffer.None));
                    continue;
                }
                // Two actions cannot share one combo. The first in registration order keeps it,
                // and every later one is reported as used by another shortcut.
                if (wanted.Any(w => w.Combo == parsed))
                {
                    ReleaseX11(slot);
                    Log.Info($"{slot.Action.Id} shortcut: not registered, another action has {parsed.Display}.", "hotkey");
                    SetStatus(slot, new(TextShortcutState.NotActive,
                        TextShortcutCopy.NotActive(NotActiveReason.UsedByAnotherShortcut, parsed.Display, DesktopShortcutOffer.None,
                            false), DesktopShortcutOffer.None));
                    continue;
                }
                wanted.Add((slot, parsed));
                SetStatus(slot, TextShortcutStatus.Starting);
            }

            var session = ShortcutPlatform.DetectSession(_env);
            switch (session)
            {
                case DisplaySession.X11:
                    // A portal left over from an earlier Wayland apply is disposed, so the same
                    // key is not bound twice.
                    DisposePortal();
                    foreach (var (slot, combo) in wanted)
                    {
                        var reason = RegisterX11(slot, combo);
                        // A fallback is shown only while this apply is still current. RegisterX11
                        // has already written its own status for a successful grab.
                        if (reason != NotActiveReason.None && IsCurrent(generation))
                        {
                            Log.Info($"{slot.Action.Id} shortcut: X11 registration of {combo.Display} fell back ({reason}).", "hotkey");
                            ShowFallback(slot, combo, reason);
                        }
                    }
                    break;

                case DisplaySession.Wayland:
                    await RegisterPortalAsync(wanted, generation, pending.Token).ConfigureAwait(false);
                    break;

                default:
                    foreach (var (slot, combo) in wanted)
                        ShowFallback(slot, combo, NotActiveReason.UnknownSession);
                    break;
            }
        }
        catch (OperationCanceledException) { /* a newer apply took over */ }
        catch (Exception ex)
        {
            Log.Warn("Shortcuts: registration failed: " + ex.GetType().Name + ": " + ex.Message, "hotkey");
            // After an unexpected failure, only slots still left in Starting get a fallback. Slots
            // already settled keep their result, and the combo is parsed again because the wanted
            // list is out of scope here.
            if (IsCurrent(generation))
                foreach (var slot in _slots)
                    if (Volatile.Read(ref slot.Status).State == TextShortcutState.Starting
                        && HotkeyCombo.TryParse(slot.Registration.ReadCombo(), out var combo, out _))
                        ShowFallback(slot, combo, NotActiveReason.DesktopFailed);
        }
        finally
        {
            _gate.Release();
            Finish(pending);
        }
    }

    private void Finish(CancellationTokenSource pending)
    {
        // The slot is cleared only while it still holds this source. A newer Reapply may already
        // have installed its own, and that one must stay in place for the next cancel.
        Interlocked.CompareExchange(ref _pending, null, pending);
        pending.Dispose();
    }

    // ---------- X11 ----------

    private NotActiveReason RegisterX11(Slot slot, HotkeyCombo combo)
    {
        // The connection is opened on the first X11 registration and kept. Later applies only grab
        // again on the same connection.
        var grab = slot.X11;
        if (grab is null)
        {
            grab = X11ShortcutGrab.TryOpen(out var openFailure);
            if (grab is null)
            {
                Log.Warn($"{slot.Action.Id} shortcut: no X11 connection ({openFailure}).", "hotkey");
                return NotActiveReason.NoDisplay;
            }
            // The lost handler captures this exact grab, so a loss reported by an old connection
            // cannot tear down a newer one.
            var opened = grab;
            grab.Pressed += () => OnPressed(slot);
            grab.Regrabbed += OnRegrabbed;
            grab.ConnectionLost += () => OnX11Lost(slot, opened);
            slot.X11 = grab;
        }

        var result = grab.Grab(combo);
        Log.Info($"{slot.Action.Id} shortcut: X11 grab of {combo.Display}: {result.Outcome}{(result.Detail is null ? "" : " (" + result.Detail + ")")}.", "hotkey");
        switch (result.Outcome)
        {
            case X11GrabOutcome.Grabbed:
                SetStatus(slot, new(TextShortcutState.Active, TextShortcutCopy.Active(combo.Display, slot.Action.Phrase),
                    DesktopShortcutOffer.None));
                return NotActiveReason.None;

            case X11GrabOutcome.Taken: return NotActiveReason.Taken;
            case X11GrabOutcome.KeyNotOnKeyboard: return NotActiveReason.KeyNotOnKeyboard;
            default: return NotActiveReason.GrabFailed;
        }
    }

    // ---------- the Wayland portal ----------

    private async Task RegisterPortalAsync(List<(Slot Slot, HotkeyCombo Combo)> wanted, int generation, CancellationToken cancellationToken)
    {
        // On Wayland every X11 grab and any earlier portal session is dropped first. The new bind
        // then covers every wanted action in one request.
        foreach (var slot in _slots) DisposeX11(slot);
        DisposePortal();
        if (wanted.Count == 0) return;

        var requests = wanted.Select(w => new PortalShortcutRequest(w.Slot.Action.Id, w.Slot.Action.Title, w.Combo)).ToList();

        var binding = PortalGlobalShortcut.BindAsync(requests, "dev.lanvabex.norlato",
            ApprovalTimeout, cancellationToken);

        // When the desktop hasn't answered after a short while, it is most likely asking the user for approval.
        if (await Task.WhenAny(binding, Task.Delay(WaitingNoticeDelay, cancellationToken)).ConfigureAwait(false) != binding && IsCurrent(generation))
            foreach (var (slot, _) in wanted)
                SetStatus(slot, new(TextShortcutState.WaitingForDesktop,
                    "Waiting for your desktop to approve the shortcut. Look for its dialog.", DesktopShortcutOffer.None));

        var (all, individual, shortcut) = await binding.ConfigureAwait(false);
        Log.Info($"Shortcuts: portal bind of {requests.Count}: {all.Outcome}{(all.Detail is null ? "" : " (" + all.Detail + ")")}.", "hotkey");
        // A newer apply took over during the bind, so its session is disposed instead of kept.
        // This stops two portal sessions from both firing the action.
        if (!IsCurrent(generation)) { shortcut?.Dispose(); return; }

        if (shortcut is not null)
        {
            _portal = shortcut;
            shortcut.Activated += id =>
            {
                // Match on the id, not the combo: the triggers can come back in another form.
                var slot = _slots.FirstOrDefault(s => s.Action.Id == id);
                if (slot is not null) OnPressed(slot);
            };
            shortcut.TriggerChanged += (id, trigger) =>
            {
                var slot = _slots.FirstOrDefault(s => s.Action.Id == id);
                if (slot is not null) SetStatus(slot, PortalStatus(trigger));
            };
            shortcut.Lost += () => OnPortalLost(shortcut);
        }

        foreach (var (slot, combo) in wanted)
        {
            // A per-action result wins over the overall one. When the desktop gave none for this
            // id, the overall outcome stands for it.
            var status = individual.TryGetValue(slot.Action.Id, out var each) ? each : all;
            Log.Info($"{slot.Action.Id} shortcut: portal bind of {combo.PortalTrigger}: {status.Outcome}.", "hotkey");
            switch (status.Outcome)
            {
                case PortalBindOutcome.Bound:
                    SetStatus(slot, new(TextShortcutState.ActiveThroughDesktop,
                        TextShortcutCopy.ActiveThroughDesktop(status.Trigger), DesktopShortcutOffer.None));
                    break;

                case PortalBindOutcome.BoundWithoutKeys:
                    SetStatus(slot, PortalStatus(string.Empty));
                    break;

                case PortalBindOutcome.NotOffered:
                    ShowFallback(slot, combo, NotActiveReason.DesktopHasNoSupport);
                    break;

                case PortalBindOutcome.Declined:
                    ShowFallback(slot, combo, NotActiveReason.Declined);
                    break;

                default:
                    ShowFallback(slot, combo, NotActiveReason.DesktopFailed);
                    break;
            }
        }
    }

    /// <summary>The active status with the desktop's answer, or the no-keys one when it gave an empty assignment.</summary>
    private static TextShortcutStatus PortalStatus(string? trigger) => trigger is not null && string.IsNullOrWhiteSpace(trigger)
        ? new(TextShortcutState.NotActive,
            TextShortcutCopy.NotActive(NotActiveReason.NoKeysAssigned, string.Empty, DesktopShortcutOffer.None, false), DesktopShortcutOffer.None)
        : new(TextShortcutState.ActiveThroughDesktop, TextShortcutCopy.ActiveThroughDesktop(trigger), DesktopShortcutOffer.None);

    // ---------- fallback ----------

    private void ShowFallback(Slot slot, HotkeyCombo combo, NotActiveReason reason)
    {
        slot.FallbackReason = reason;

        var family = ShortcutPlatform.DetectFamily(_env);
        var entries = family is DesktopShortcutFamily.None ? null
            : new DesktopShortcuts(family, null, slot.Action).ReadEntries();
        var path = _env("PATH");
        SetStatus(slot, TextShortcutStatus.DecideFallback(
            family,
            entries,
            combo,
            reason,
            slot.DesktopCommand,
            program => ShortcutPlatform.ProgramResolves(program, path, File.Exists),
            slot.Action));
    }

    /// <summary>Adds this action's shortcut with the same key, the same running state and the same program the launcher would
    /// use. Worker thread only, same as <see cref="ApplyAsync"/>.</summary>
    public Task AddToDesktopShortcutsAsync(ShortcutAction action) => Task.Run(() => AddToDesktopShortcutsCoreAsync(SlotFor(action)));

    private async Task AddToDesktopShortcutsCoreAsync(Slot slot)
    {
        try { await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        try
        {
            var family = ShortcutPlatform.DetectFamily(_env);
            if (family is DesktopShortcutFamily.None) return;

            // No program could be worked out for this action: there is nothing to write.
            if (slot.DesktopCommand is not { } command) return;
            if (!HotkeyCombo.TryParse(slot.Registration.ReadCombo(), out var combo, out _)) return;

            var write = new DesktopShortcuts(family, null, slot.Action).AddOrUpdate(combo, command);
            if (write.Ok)
            {
                // The reason comes from the last fallback. When the key was taken, the added
                // desktop shortcut is reported as the route that works, not as an ordinary active
                // shortcut.
                var wasUsedByAnother = slot.FallbackReason == NotActiveReason.Taken;
                SetStatus(slot, new(wasUsedByAnother ? TextShortcutState.ActiveInDesktopShortcuts : TextShortcutState.Active,
                    TextShortcutCopy.Added(combo.Display, wasUsedByAnother, slot.Action.Phrase), DesktopShortcutOffer.None));
            }
            else
            {
                Log.Warn($"{slot.Action.Id} shortcut: desktop shortcut not written: {write.Detail}", "hotkey");
                var current = Volatile.Read(ref slot.Status);
                // After a failed write, the add offer is kept, or restored when none was showing,
                // so the user can try again.
                var stillOffered = current.Offer is DesktopShortcutOffer.None ? DesktopShortcutOffer.Add : current.Offer;
                SetStatus(slot, new(TextShortcutState.NotActive,
                    TextShortcutCopy.NotActive(NotActiveReason.DesktopShortcutWriteFailed, combo.Display, stillOffered, true), stillOffered));
            }
        }
        catch (Exception ex) { Log.Warn($"{slot.Action.Id} shortcut: desktop shortcut write failed: " + ex.GetType().Name, "hotkey"); }
        finally { _gate.Release(); }
    }

    // ---------- events from the listeners ----------

    private void OnPressed(Slot slot)
    {
        // A press that arrives after Dispose is dropped, so the action never runs on a torn-down
        // service.
        if (Volatile.Read(ref _disposed) != 0) return;
        Log.Info($"{slot.Action.Id} shortcut pressed.", "hotkey");
        slot.Registration.OnPressed();
    }

    private void OnRegrabbed(X11GrabResult result)
    {
        // The grab was put back; when that didn't succeed, register again.
        if (result.Outcome is not X11GrabOutcome.Grabbed) Reapply();
    }

    private void OnX11Lost(Slot slot, X11ShortcutGrab grab) => _ = Task.Run(async () =>
    {
        try { await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            // A newer grab has already replaced this one, and that newer grab must not be torn
            // down.
            if (slot.X11 != grab) return;
            slot.X11 = null;
            grab.Dispose();
            SetStatus(slot, new(TextShortcutState.NotActive,
                TextShortcutCopy.NotActive(NotActiveReason.ConnectionLost, string.Empty, DesktopShortcutOffer.None, false),
                DesktopShortcutOffer.None));
        }
        finally { _gate.Release(); }
    });

    private void OnPortalLost(PortalGlobalShortcut shortcut) => _ = Task.Run(async () =>
    {
        try { await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // After a two-second pause, the bind is redone only if this session is still the current
        // one. A session replaced or disposed in the meantime is ignored.
        if (Volatile.Read(ref _portal) == shortcut) Reapply();
    });

    // ---------- teardown ----------

    private static void ReleaseX11(Slot slot) => slot.X11?.Release();
    private static void DisposeX11(Slot slot)
    {
        var grab = slot.X11;
        slot.X11 = null;
        grab?.Dispose();
    }

    private void DisposePortal()
    {
        var shortcut = _portal;
        _portal = null;
        shortcut?.Dispose();
    }

    private void SetStatus(Slot slot, TextShortcutStatus status)
    {
        // Interlocked.Exchange publishes the new status before the event fires, so a listener
        // reading Status sees it. The reference comparison skips the event when the very same
        // instance is set again, such as the shared Starting status on a repeat apply; an equal
        // but separate instance still fires.
        if (Interlocked.Exchange(ref slot.Status, status) == status) return;
        try { StatusChanged?.Invoke(slot.Action); }
        catch { /* nobody listening, or the listener is gone */ }
    }

    /// <summary>Fires on the shortcut task, after the status is already readable. One event for every action: a subscriber
    /// that cares which one can match on <see cref="ShortcutAction.Id"/>.</summary>
    public event Action<ShortcutAction>? StatusChanged;

    public void Dispose()
    {
        // Only the first call tears down. Cancelling the lifetime first stops pending applies and
        // handlers from taking the gate and registering again.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        foreach (var slot in _slots)
        {
            try { DisposeX11(slot); } catch { /* best effort */ }
        }
        try { DisposePortal(); } catch { /* best effort */ }
    }

    /// <summary>One action's moving parts: its registration, its own X11 grab and its current status.</summary>
    private sealed class Slot(Registration registration, string? desktopCommand)
    {
        public Registration Registration { get; } = registration;
        public ShortcutAction Action => Registration.Action;
        /// <summary>What pressing the registered key runs when the app isn't running: the same program a desktop shortcut
        /// would launch, with the action's flag. Null when it can't be worked out (then no shortcut can be written either).</summary>
        public string? DesktopCommand { get; } = desktopCommand;
        /// <summary>Read and written from any thread: a snapshot only.</summary>
        public TextShortcutStatus Status = TextShortcutStatus.Starting;
        /// <summary>Why this action last fell back, so a desktop shortcut added afterwards can tell a taken key apart.
        /// Worker thread only.</summary>
        public NotActiveReason FallbackReason = NotActiveReason.None;
        /// <summary>This action's X11 grab: created once, on this action's first X11 registration, then reused. Worker thread only.</summary>
        public X11ShortcutGrab? X11;
    }
}
