using System.Diagnostics;
using SkiaSharp;
using Tmds.DBus.Protocol;
using NorlaTo.Utilities;

namespace NorlaTo.Gtk;

/// <summary>
/// NorlaTo's persistent tray presence — a StatusNotifierItem plus a
/// com.canonical.dbusmenu menu, implemented directly on the D-Bus session
/// bus. A left-click runs the configured <see cref="TrayActions.LeftClick"/>
/// action; the host opens the full menu itself.
///
/// The icon rides the spec's IconPixmap ARGB carrier. The item is
/// registered with the watcher under the connection's unique name, and it
/// is re-registered whenever a watcher takes ownership of its bus name.
///
/// The connection is created and owned here: <see cref="Dispose"/> first
/// lets in-flight bus callbacks settle, then tears the connection down.
/// </summary>
internal sealed class StatusNotifierTray : IDisposable
{
    // ---- Spec names (freedesktop StatusNotifier + dbusmenu) ----------
    private const string SniWatcherService = "org.kde.StatusNotifierWatcher";
    private const string SniWatcherPath = "/StatusNotifierWatcher";
    private const string SniWatcherIface = "org.kde.StatusNotifierWatcher";
    private const string SniItemIface = "org.kde.StatusNotifierItem";
    private const string SniItemPath = "/StatusNotifierItem";
    private const string MenuIface = "com.canonical.dbusmenu";
    private const string MenuPath = "/MenuBar";
    private const string PropsIface = "org.freedesktop.DBus.Properties";
    private const string DBusService = "org.freedesktop.DBus";
    private const string DBusPath = "/org/freedesktop/DBus";
    private const string DBusIface = "org.freedesktop.DBus";

    // Dispose drain: the bus must have been quiet this long before teardown,
    // waiting at most DrainCapMs in DrainPollMs steps.
    internal const int QuietWindowMs = 300;
    internal const int DrainCapMs = 1000;
    private const int DrainPollMs = 25;
    /// <summary>
    /// Watcher-appeared registrations wait this long after the last NameOwnerChanged (see
    /// OnWatcherOwnerChanged).
    /// </summary>
    internal const int ReRegisterDebounceMs = 400;

    // Stable item ids: hosts cache them across LayoutUpdated revisions —
    // never renumber.
    private const int IdStorageFull = 100;
    private const int IdTrial = 101; // live trial countdown row
    private const int IdTrialOffers = 102; // "See offers" sibling under the countdown
    private const int IdCaptureRegion = 1;
    private const int IdCaptureWindow = 2;
    private const int IdCaptureFullscreen = 3;
    private const int IdCaptureScroll = 4;
    private const int IdCaptureDelay = 5;
    private const int IdDelay3Region = 51;
    private const int IdDelay3Window = 52;
    private const int IdDelay3Fullscreen = 53;
    private const int IdDelay5Region = 54;
    private const int IdDelay5Window = 55;
    private const int IdDelay5Fullscreen = 56;
    private const int IdRecord = 6;
    private const int IdRecordRegion = 7;
    private const int IdOpenLast = 8;
    private const int IdEditLast = 9;
    private const int IdShowLibrary = 10;
    private const int IdOpenSaveFolder = 11;
    private const int IdSettings = 12;
    private const int IdCheckUpdates = 13;
    private const int IdQuit = 14;
    private const int IdCaptureText = 15;
    private const int IdSharedLinks = 16;

    private readonly TrayActions _actions;
    private Connection? _connection;
    private IDisposable? _ownerWatch;
    private int _registerEpoch;
    private int _registeredFired;
    // Bus-traffic bookkeeping so Dispose can settle in-flight tray
    // callbacks before tearing down — see Dispose().
    private long _lastBusActivityTicks;
    private int _inFlightHandlerCalls;
    /// <summary>
    /// Counts how deeply the current thread is nested inside a bus handler. A menu click on Quit
    /// can reach Dispose from inside a handler. There the in-flight count includes that very call
    /// and cannot reach zero, so Dispose reads this to skip the drain instead of stalling for the
    /// full cap.
    /// </summary>
    [ThreadStatic] private static int _handlerDepth;
    private volatile bool _quitting;
    private bool _disposed;
    /// <summary>
    /// Empty until connected; registration only runs after it is set.
    /// </summary>
    private string _uniqueName = string.Empty;
    private readonly SemaphoreSlim _registerGate = new(1, 1);
    // Revision stamp + emission lock for dbusmenu's only push channel.
    private int _menuRevision = 1;
    private readonly object _signalGate = new();
    private int _menuChangeEpoch;
    internal const int MenuChangedDebounceMs = 250;
    /// <summary>
    /// null means no trial rows; any non-null text shows the countdown row and See offers.
    /// </summary>
    private string? _trialRowText;
    /// <summary>
    /// Continuations run asynchronously so that a waiter on HostPresenceProbed never runs inline
    /// inside a bus callback or Dispose that completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _hostPresenceProbed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Fires exactly once after the first successful
    /// RegisterStatusNotifierItem (later re-registrations do not re-fire).
    /// </summary>
    public event EventHandler? Registered;

    /// <summary>
    /// True from the first successful registration onward, whether or not Registered had a
    /// subscriber then.
    /// </summary>
    public bool IsRegistered => Volatile.Read(ref _registeredFired) == 1;

    /// <summary>
    /// Completes with whether a status-area host was seen on the bus; false
    /// when there is no bus, no watcher, setup failed or the tray was disposed.
    /// </summary>
    public Task<bool> HostPresenceProbed => _hostPresenceProbed.Task;

    internal StatusNotifierTray(TrayActions actions)
    {
        _actions = actions;
    }

    public static StatusNotifierTray Start(TrayActions actions)
    {
        var tray = new StatusNotifierTray(actions);
        // Fire-and-forget: StartAsync catches its own failures and reports them through
        // HostPresenceProbed.
        _ = tray.StartAsync();
        return tray;
    }

    private async Task StartAsync()
    {
        try
        {
            var address = Address.Session;
            if (string.IsNullOrEmpty(address))
            {
                // No session bus: no watcher to register with — the
                // resident window is the anchor.
                Log.Debug("No D-Bus session bus; tray unavailable — resident window stands in.", category: "tray");
                // Completing the probe as false lets waiters fall back without a bus.
                _hostPresenceProbed.TrySetResult(false);
                return;
            }
            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // _connection is set only after ConnectAsync succeeds. Until then NotifyMenuChanged
            // and registration return early.
            _connection = connection;
            _uniqueName = connection.UniqueName ?? string.Empty;
            Touch();
            // Not awaited; it stays pending for the life of the connection and logs only when a
            // disconnect reason is reported.
            LogDisconnectAsync(connection);

            // The activity-tracking wrapper lets Dispose settle any callback
            // a handler is running before it tears the connection down.
            var icon = LoadIconArgb();
            // The icon is decoded once here, and the same bytes are served on every IconPixmap
            // read.
            var itemHandler = new ActivityTrackingHandler(this, new SniItemHandler(this, icon));
            var menuHandler = new ActivityTrackingHandler(this, new DbusMenuHandler(this));
            connection.AddMethodHandler(itemHandler);
            connection.AddMethodHandler(menuHandler);

            // Watcher identity tracking — started before registration so a
            // watcher appearing mid-sequence is never missed.
            var watch = await connection.AddMatchAsync(new MatchRule
            {
                Type = MessageType.Signal,
                Sender = DBusService,
                Path = DBusPath,
                Interface = DBusIface,
                Member = "NameOwnerChanged",
                Arg0 = SniWatcherService
            },
            (message, _) =>
            {
                var body = message.GetBodyReader();
                // NameOwnerChanged carries (name, old owner, new owner). The first two strings are
                // skipped and the new owner is returned; it is empty when the name was released.
                _ = body.ReadString();
                _ = body.ReadString();
                return body.ReadString();
            },
            (exception, newOwner, _, _) =>
            {
                // Signals arriving after a match error or during shutdown are dropped.
                if (exception is not null || _quitting) return;
                OnWatcherOwnerChanged(newOwner);
            },
            null, null, false, ObserverFlags.None)
            .ConfigureAwait(false);
            _ownerWatch = watch;

            // Register whenever a watcher owns its name, whether or not a
            // host has announced itself yet: watchers keep the item for
            // hosts that arrive later.
            if (!string.IsNullOrEmpty(await GetWatcherOwnerAsync(connection).ConfigureAwait(false)))
            {
                var hostPresent = await GetIsHostRegisteredAsync(connection).ConfigureAwait(false);
                if (hostPresent)
                    _hostPresenceProbed.TrySetResult(true);
                else
                    _hostPresenceProbed.TrySetResult(false);
                await RegisterWithWatcherAsync("startup").ConfigureAwait(false);
            }
            else
            {
                _hostPresenceProbed.TrySetResult(false);
                Log.Debug("No status-area host on the bus; tray dormant until one appears.", category: "tray");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Tray setup failed; resident window stands in: " + ex.GetType().Name, category: "tray");
            // Any setup failure, including connecting, completes the probe as false.
            _hostPresenceProbed.TrySetResult(false);
        }
    }

    /// <summary>
    /// Asks the bus daemon who owns the watcher name; null when nobody does
    /// or the call fails.
    /// </summary>
    private static async Task<string?> GetWatcherOwnerAsync(Connection connection)
    {
        try
        {
            return await connection.CallMethodAsync(
                CreateGetNameOwnerMessage(connection),
                (message, _) => message.GetBodyReader().ReadString())
                .ConfigureAwait(false);
        }
        catch { return null; }
    }

    private static MessageBuffer CreateGetNameOwnerMessage(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            DBusService,
            DBusPath,
            DBusIface,
            "GetNameOwner",
            "s");
        writer.WriteString(SniWatcherService);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Reads the watcher's IsStatusNotifierHostRegistered property through
    /// Properties.Get; false when it is absent, not a boolean, or the call fails.
    /// </summary>
    private static async Task<bool> GetIsHostRegisteredAsync(Connection connection)
    {
        try
        {
            return await connection.CallMethodAsync(
                CreateIsHostRegisteredMessage(connection),
                (message, _) =>
                {
                    var body = message.GetBodyReader();
                    // Get returns a variant; only a boolean payload counts.
                    return body.ReadSignature().ToString() == "b" && body.ReadBool();
                })
                .ConfigureAwait(false);
        }
        catch { return false; }
    }

    private static MessageBuffer CreateIsHostRegisteredMessage(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            SniWatcherService,
            SniWatcherPath,
            PropsIface,
            "Get",
            "ss");
        writer.WriteString(SniWatcherIface);
        writer.WriteString("IsStatusNotifierHostRegistered");
        return writer.CreateMessage();
    }

    private void OnWatcherOwnerChanged(string? newOwner)
    {
        // An empty new owner means the watcher name was released. The item stays dormant and
        // re-registers when the next owner shows up.
        if (string.IsNullOrEmpty(newOwner))
        {
            Log.Debug("Status-area host left the bus; tray dormant until a new one appears.", category: "tray");
            return;
        }
        // A new watcher owner: register with it, even if no host has
        // announced itself yet.
        _hostPresenceProbed.TrySetResult(true);
        var epoch = Interlocked.Increment(ref _registerEpoch);
        // Settle-then-run: a burst of NameOwnerChanged signals coalesces
        // into a single re-registration.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReRegisterDebounceMs).ConfigureAwait(false);
                // Only the task holding the newest epoch proceeds. Three signals 100 ms apart get
                // epochs 1, 2 and 3; only epoch 3 registers, 400 ms after the last signal.
                if (_quitting || Volatile.Read(ref _registerEpoch) != epoch) return;
                await RegisterWithWatcherAsync("watcher-appeared").ConfigureAwait(false);
            }
            catch { /* background housekeeping: never faults anything */ }
        });
    }

    private async Task RegisterWithWatcherAsync(string reason)
    {
        var connection = _connection;
        if (connection is null || _quitting) return;

        // Serialises the startup registration with debounced watcher-appeared registrations, so
        // two RegisterStatusNotifierItem calls never overlap.
        await _registerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // One retry only: a silent failure must become a log line.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                if (_quitting) return;
                try
                {
                    await connection.CallMethodAsync(CreateRegisterMessage(connection)).ConfigureAwait(false);
                    Touch();
                    Log.Info("StatusNotifierItem registered (" + reason + ").", category: "tray");
                    // Hosts can arrive in bursts, each re-registering —
                    // fire once, on the first success.
                    if (Interlocked.Exchange(ref _registeredFired, 1) == 0)
                    {
                        var handler = Registered;
                        // Returning here still runs the finally, so the gate is released either
                        // way.
                        if (handler is null) return;
                        handler.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
                catch (Exception) when (attempt == 1 && !_quitting)
                {
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("Tray registration failed (" + reason + "): " + ex.GetType().Name, category: "tray");
                }
            }
        }
        finally { _registerGate.Release(); }
    }

    private MessageBuffer CreateRegisterMessage(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            SniWatcherService,
            SniWatcherPath,
            SniWatcherIface,
            "RegisterStatusNotifierItem",
            "s");
        // Only the bus name is sent, so the watcher looks for the item at the default item path,
        // which is where SniItemHandler serves (SniItemPath).
        writer.WriteString(_uniqueName);
        return writer.CreateMessage();
    }

    // ---- Activity bookkeeping (shutdown drain) ----------------------

    /// <summary>
    /// Stamps "the bus was just active" for the Dispose drain.
    /// </summary>
    private void Touch()
    {
        // TickCount64 is monotonic milliseconds and does not wrap, so the drain's subtractions
        // stay valid.
        Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);
    }

    // ---- Left-click action surface ----------------------------------

    private void OnLeftClickActivate()
    {
        if (_quitting) return;
        try
        {
            _actions.LeftClick();
        }
        catch (Exception ex)
        {
            Log.Warn("Tray left-click action threw: " + ex.GetType().Name, category: "tray");
        }
    }

    /// <summary>
    /// Menu dispatch by stable id.
    /// </summary>
    internal void Dispatch(int id)
    {
        if (_quitting) return;
        try
        {
            switch (id)
            {
                // The countdown row and its sibling both open the offers.
                case IdTrial: case IdTrialOffers: _actions.SeeOffers(); break;
                case IdStorageFull: _actions.StorageFull(); break;
                case IdCaptureRegion: _actions.CaptureRegion(); break;
                case IdCaptureWindow: _actions.CaptureWindow(); break;
                case IdCaptureFullscreen: _actions.CaptureFullscreen(); break;
                case IdCaptureScroll: _actions.CaptureScroll(); break;
                case IdCaptureText: _actions.CaptureText(); break;
                case IdDelay3Region: _actions.CaptureDelayRegion(3); break;
                case IdDelay3Window: _actions.CaptureDelayWindow(3); break;
                case IdDelay3Fullscreen: _actions.CaptureDelayFullscreen(3); break;
                case IdDelay5Region: _actions.CaptureDelayRegion(5); break;
                case IdDelay5Window: _actions.CaptureDelayWindow(5); break;
                case IdDelay5Fullscreen: _actions.CaptureDelayFullscreen(5); break;
                case IdRecord: _actions.ToggleRecord(); break;
                case IdRecordRegion: _actions.RecordRegion(); break;
                case IdOpenLast: _actions.OpenLast(); break;
                case IdEditLast: _actions.EditLast(); break;
                case IdShowLibrary: _actions.ShowLibrary(); break;
                // The null-conditional call matters only for a caller that bypasses BuildTopLevel,
                // since the row is not shown when this is null.
                case IdSharedLinks: _actions.ShowSharedLinks?.Invoke(); break;
                case IdOpenSaveFolder: _actions.OpenSaveFolder(); break;
                case IdSettings: _actions.Settings(); break;
                case IdCheckUpdates: _actions.CheckForUpdates(); break;
                case IdQuit: _actions.Quit(); break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Tray action {id} threw: {ex.GetType().Name}", category: "tray");
        }
    }

    // ---- Menu model (shared by GetLayout and GetGroupProperties) ----

    private static Node Leaf(int id, string label, bool enabled = true) =>
        new() { Id = id, Label = label, Enabled = enabled };
    private static Node Sep(int id) => new() { Id = id, Separator = true };

    /// <summary>
    /// The top-level menu: optional trial and storage-full rows, capture
    /// items with the delay submenu, recording, recent shots, library,
    /// save folder, settings, updates and Quit.
    /// </summary>
    private List<Node> BuildTopLevel()
    {
        // A throwing state query reads as false, so the menu still builds.
        var recording = SafeBool(_actions.IsRecording);
        var nodes = new List<Node>();
        // Live trial countdown row plus its "See offers" sibling, shown
        // only while a countdown text has been reported.
        var trialRowText = Volatile.Read(ref _trialRowText);
        if (trialRowText is not null)
        {
            nodes.Add(Leaf(IdTrial, trialRowText));
            nodes.Add(Leaf(IdTrialOffers, "See offers"));
            // Separator ids 90–93 sit outside the item id range and stay fixed, like the item ids.
            nodes.Add(Sep(93));
        }
        if (SafeBool(_actions.StorageFullActive))
            nodes.Add(Leaf(IdStorageFull, "Storage full — free up cloud space"));
        nodes.AddRange([
            Leaf(IdCaptureRegion, "Capture Region"),
            Leaf(IdCaptureWindow, "Capture Window"),
            Leaf(IdCaptureFullscreen, "Capture Fullscreen"),
            Leaf(IdCaptureScroll, "Capture Scrolling"),
            // Delay submenu (3s/5s × Region/Fullscreen/Window), ids 51-56.
            new Node
            {
                Id = IdCaptureDelay,
                Label = "Capture with Delay",
                Enabled = true,
                Children =
                {
                    Leaf(IdDelay3Region, "3s · Region"),
                    Leaf(IdDelay3Fullscreen, "3s · Fullscreen"),
                    Leaf(IdDelay3Window, "3s · Window"),
                    Leaf(IdDelay5Region, "5s · Region"),
                    Leaf(IdDelay5Fullscreen, "5s · Fullscreen"),
                    Leaf(IdDelay5Window, "5s · Window"),
                }
            },
            Leaf(IdCaptureText, "Copy Text from Screen"),
            Sep(90),
            Leaf(IdRecord, recording ? "Stop Recording" : "Record Screen"),
            Leaf(IdRecordRegion, "Record Region", enabled: !recording),
            Sep(91),
            Leaf(IdOpenLast, "Open Last Screenshot"),
            Leaf(IdEditLast, "Edit Last Screenshot"),
            Leaf(IdShowLibrary, "Show Library…"),
        ]);
        // Shown only once a shared-links target is wired (ShowSharedLinks non-null).
        if (_actions.ShowSharedLinks is not null)
            nodes.Add(Leaf(IdSharedLinks, "Shared links…"));
        nodes.AddRange([
            Leaf(IdOpenSaveFolder, "Open Save Folder"),
            Leaf(IdSettings, "Settings…"),
            Leaf(IdCheckUpdates, "Check for Updates…"),
            Sep(92),
            Leaf(IdQuit, "Quit NorlaTo"),
        ]);
        return nodes;
    }

    /// <summary>
    /// The countdown row's text: only the trial state has a countdown row;
    /// every other access state returns null.
    /// </summary>
    internal static string? TrialRowText(TaldaTo.Onboarding.AccessState access, DateTimeOffset now) =>
        access.Kind == TaldaTo.Onboarding.AccessStateKind.TrialActive
            ? TaldaTo.Onboarding.OnboardingCopy.TrialTooltip(access.Remaining(now))
            : null;

    /// <summary>
    /// Sets the live trial countdown row. Returns whether the text actually
    /// changed; an unchanged report emits nothing.
    /// </summary>
    public bool SetTrialRowText(string? text)
    {
        // Exchange returns the previous text, and an ordinal comparison with the new one decides
        // whether to emit. null replaced by null counts as unchanged.
        if (string.Equals(Interlocked.Exchange(ref _trialRowText, text), text, StringComparison.Ordinal))
            return false;
        NotifyMenuChanged();
        return true;
    }

    internal int CurrentMenuRevision
        => Volatile.Read(ref _menuRevision);

    /// <summary>
    /// Schedules a dbusmenu LayoutUpdated signal (parent 0 = the whole
    /// menu) so hosts re-read the layout. Calls are debounced: a burst of
    /// changes within <see cref="MenuChangedDebounceMs"/> emits once, from
    /// a worker task.
    /// </summary>
    public void NotifyMenuChanged()
    {
        // Before the connection exists there is no one to notify; GetLayout will build fresh state
        // when first asked.
        if (_quitting || _connection is null) return;
        // Each call takes a new epoch; after 250 ms only the latest one emits, so a burst of
        // changes yields one LayoutUpdated.
        var epoch = Interlocked.Increment(ref _menuChangeEpoch);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MenuChangedDebounceMs).ConfigureAwait(false);
                if (_quitting || Volatile.Read(ref _menuChangeEpoch) != epoch) return;
                EmitLayoutUpdated();
            }
            catch { /* best-effort hint — GetLayout's fresh pull is the truth */ }
        });
    }

    private void EmitLayoutUpdated()
    {
        lock (_signalGate)
        {
            var connection = _connection;
            if (_quitting || connection is null) return;
            try
            {
                // The revision is incremented inside the lock, so signals leave in increasing
                // revision order. GetLayout reads the same counter, so a layout fetched after the
                // signal carries that revision.
                int revision = Interlocked.Increment(ref _menuRevision);
                MessageBuffer BuildSignal()
                {
                    using var writer = connection.GetMessageWriter();
                    writer.WriteSignalHeader(
                        null, MenuPath, MenuIface, "LayoutUpdated", "ui");
                    writer.WriteUInt32((uint)revision);
                    writer.WriteInt32(0);
                    return writer.CreateMessage();
                }

                // A send that is not accepted leaves the activity stamp untouched, so it does not
                // hold up the drain.
                if (connection.TrySendMessage(BuildSignal()))
                    Touch();
            }
            catch (Exception ex)
            {
                Log.Warn("LayoutUpdated emission failed; menu refreshes on next open: " + ex.GetType().Name, category: "tray");
            }
        }
    }

    /// <summary>
    /// Test seam: the top-level menu's shape — (id, label, separator,
    /// enabled) — without requiring a live session bus.
    /// </summary>
    internal IReadOnlyList<(int Id, string? Label, bool Separator, bool Enabled)> DescribeTopLevel()
        => BuildTopLevel().ConvertAll(n =>
               (n.Id, n.Label, n.Separator, n.Enabled));

    private static bool SafeBool(Func<bool> f)
    {
        try
        {
            return f();
        }
        catch
        {
            return false;
        }
    }

    private static async Task LogDisconnectAsync(Connection connection)
    {
        try
        {
            var reason = await connection.DisconnectedAsync().ConfigureAwait(false);
            if (reason is not null)
                Log.Warn("Tray D-Bus connection dropped: " + reason.GetType().Name, category: "tray");
        }
        catch { }
    }

    /// <summary>
    /// Decodes the embedded tray icon into ARGB32 bytes for IconPixmap;
    /// falls back to a single transparent pixel.
    /// </summary>
    private static (int Width, int Height, byte[] Pixels) LoadIconArgb()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The tray-specific asset is tried first, then the application icon.
            using var stream = assembly.GetManifestResourceStream("NorlaTo.Assets.tray.png")
                ?? assembly.GetManifestResourceStream("NorlaTo.Assets.norlato.png");
            if (stream is not null)
            {
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                // Decode returns null for unreadable data, which falls through to the transparent
                // fallback.
                using var bitmap = SKBitmap.Decode(buffer.ToArray());
                if (bitmap is not null)
                {
                    var width = bitmap.Width;
                    var height = bitmap.Height;
                    // Four bytes per pixel in row-major order, written A, R, G, B as IconPixmap
                    // expects. A 22×22 icon gives 22 × 22 × 4 = 1936 bytes.
                    var pixels = new byte[width * height * 4];
                    var i = 0;
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var color = bitmap.GetPixel(x, y);
                            pixels[i++] = color.Alpha;
                            pixels[i++] = color.Red;
                            pixels[i++] = color.Green;
                            pixels[i++] = color.Blue;
                        }
                    }
                    return (width, height, pixels);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Tray icon decode failed; using generic icon: " + ex.GetType().Name, category: "tray");
        }
        // One pixel with all four bytes zero, alpha included, so it is fully transparent.
        return (1, 1, new byte[4]);
    }

    /// <summary>
    /// Stops all tray activity, then waits (up to <see cref="DrainCapMs"/>)
    /// for in-flight handlers to finish and the bus to stay quiet for
    /// <see cref="QuietWindowMs"/> before disposing the connection. The wait
    /// is skipped when called from inside a bus handler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Flipping _quitting under the emission lock means an EmitLayoutUpdated already inside the
        // lock finishes its send first. Any later emission sees _quitting and returns, so no
        // signal is written to a connection that is being disposed.
        lock (_signalGate)
        {
            _quitting = true;
        }
        // Bumping both epochs makes every pending debounced task see a mismatch after its delay
        // and return without touching the bus.
        Interlocked.Increment(ref _registerEpoch);
        Interlocked.Increment(ref _menuChangeEpoch);
        try
        {
            // With no connection there is nothing to settle. Inside a handler the drain would wait
            // on itself (see _handlerDepth).
            if (_connection is not null && _handlerDepth == 0)
            {
                var start = Environment.TickCount64;
                while (Environment.TickCount64 - start < DrainCapMs)
                {
                    if (Volatile.Read(ref _inFlightHandlerCalls) == 0
                        && Environment.TickCount64 - Volatile.Read(ref _lastBusActivityTicks) >= QuietWindowMs)
                        break;
                    Thread.Sleep(DrainPollMs);
                }
            }
        }
        catch { }
        // The signal watch is disposed before the connection it belongs to.
        try { _ownerWatch?.Dispose(); } catch { }
        try { _connection?.Dispose(); } catch { }
        // Dropping subscribers means a registration finishing late cannot call back into a
        // disposed owner.
        Registered = null;
        // Completes the probe as false only if it was still pending.
        _hostPresenceProbed.TrySetResult(false);
    }

    /// <summary>
    /// A menu item as served through dbusmenu's GetLayout and
    /// GetGroupProperties.
    /// </summary>
    private sealed class Node
    {
        public int Id;
        public string? Label;
        public bool Separator;
        public bool Enabled = true;
        public readonly List<Node> Children = new();
    }

    // Wraps every bus method handler: counts in-flight calls and stamps
    // activity at both ends for the Dispose drain.
    private sealed class ActivityTrackingHandler : IMethodHandler
    {
        private readonly StatusNotifierTray _owner;
        private readonly IMethodHandler _inner;

        public ActivityTrackingHandler(StatusNotifierTray owner, IMethodHandler inner)
        {
            _owner = owner;
            _inner = inner;
        }

        public string Path => _inner.Path;

        public bool RunMethodHandlerSynchronously(Message message)
            => _inner.RunMethodHandlerSynchronously(message);

        public async ValueTask HandleMethodAsync(MethodContext context)
        {
            StatusNotifierTray._handlerDepth++;
            // Counted before the inner handler runs, so a call that just arrived holds the drain
            // for its whole duration.
            _ = Interlocked.Increment(ref _owner._inFlightHandlerCalls);
            // Stamp both ends: a freshly-arrived callback holds teardown,
            // and the tail stamp covers a reply racing Dispose.
            _owner.Touch();
            try
            {
                await _inner.HandleMethodAsync(context).ConfigureAwait(false);
            }
            finally
            {
                _owner.Touch();
                // Decremented after the tail stamp, so the quiet window is measured from the end
                // of the handler, not its start.
                _ = Interlocked.Decrement(ref _owner._inFlightHandlerCalls);
                StatusNotifierTray._handlerDepth--;
            }
        }
    }

    private sealed class SniItemHandler : IMethodHandler
    {
        private readonly StatusNotifierTray _owner;
        // ARGB32 icon for the IconPixmap property, loaded once at startup.
        private readonly (int Width, int Height, byte[] Pixels) _icon;

        public SniItemHandler(StatusNotifierTray owner, (int Width, int Height, byte[] Pixels) icon)
        {
            _owner = owner;
            _icon = icon;
        }

        public string Path => SniItemPath;

        /// <summary>
        /// Handlers run inline as messages are received. The inner handlers finish synchronously
        /// and return completed tasks.
        /// </summary>
        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            try
            {
                return HandleMethodCore(context);
            }
            catch (Exception ex)
            {
                // Answer with a typed error instead of letting the exception
                // surface on the bus receive task.
                Log.Warn("SNI item handler failed (" + context.Request.MemberAsString + "): " + ex.GetType().Name, category: "tray");
                try
                {
                    // Replying can itself throw when the call was already answered or expects no
                    // reply; that is swallowed.
                    context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error");
                }
                catch
                {
                    // already answered / noreply expected — nothing else
                    // to do from a bus receive Task.
                }

                return ValueTask.CompletedTask;
            }
        }

        private ValueTask HandleMethodCore(MethodContext context)
        {
            var request = context.Request;
            var iface = request.InterfaceAsString;
            var member = request.MemberAsString;

            if (iface == PropsIface && member == "Get")
            {
                var args = request.GetBodyReader();
                // "ss": interface name (ignored), then property name.
                _ = args.ReadString();
                var prop = args.ReadString();
                ReplyProperty(context, prop);
                return ValueTask.CompletedTask;
            }

            if (iface == PropsIface && member == "GetAll")
            {
                ReplyAllProperties(context);
                return ValueTask.CompletedTask;
            }

            if (iface == SniItemIface && member == "Activate")
            {
                _owner.OnLeftClickActivate();
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            // These are acknowledged with an empty reply so callers do not see an UnknownMethod
            // error.
            if (iface == SniItemIface && member is "SecondaryActivate" or "Scroll" or "ContextMenu" or "ProvideXdgActivationToken")
            {
                // Accepted no-ops: the host opens the menu itself.
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            // Introspect is answered for any interface on this path.
            if (member == "Introspect")
            {
                context.ReplyIntrospectXml([SniIntrospectXmlBytes]);
                return ValueTask.CompletedTask;
            }

            context.ReplyError(
                "org.freedesktop.DBus.Error.UnknownMethod",
                iface + "." + member);
            return ValueTask.CompletedTask;
        }

        private void ReplyProperty(MethodContext context, string prop)
        {
            var writer = context.CreateReplyWriter("v");
            try
            {
                WritePropertyVariant(ref writer, prop);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        // GetAll must list every property WritePropertyVariant serves.
        private void ReplyAllProperties(MethodContext context)
        {
            var writer = context.CreateReplyWriter("a{sv}");
            try
            {
                var dict = writer.WriteDictionaryStart();
                // GetAll lists exactly these names, and each must have a case in
                // WritePropertyVariant. An unlisted name falls to the default and is served as an
                // empty string.
                string[] Surface = ["Category", "Id", "Title", "Status", "IconName", "IconPixmap", "Menu", "ItemIsMenu"];
                foreach (var etc in Surface)
                {
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString(etc);
                    WritePropertyVariant(ref writer, etc);
                }

                writer.WriteDictionaryEnd(dict);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void WritePropertyVariant(ref MessageWriter w, string prop)
        {
            switch (prop)
            {
                case "Category": w.WriteVariantString("ApplicationStatus"); break;
                case "Id": w.WriteVariantString("dev.lanvabex.norlato"); break;
                case "Title": w.WriteVariantString("NorlaTo"); break;
                case "Status": w.WriteVariantString("Active"); break;
                // An empty IconName leaves IconPixmap as the only source of the icon.
                case "IconName": w.WriteVariantString(string.Empty); break;
                case "Menu": w.WriteVariantObjectPath(MenuPath); break;
                // false makes hosts send Activate on left-click and open the menu from the Menu
                // path themselves.
                case "ItemIsMenu": w.WriteVariantBool(false); break;
                case "IconPixmap": WriteIconPixmapVariant(ref w); break;
                // An unknown property name in Get is answered with an empty string variant rather
                // than an error.
                default: w.WriteVariantString(string.Empty); break;
            }
        }

        private void WriteIconPixmapVariant(ref MessageWriter w)
        {
            // v → a(iiay): one ARGB32 image.
            w.WriteSignature("a(iiay)");
            var outer = w.WriteArrayStart(DBusType.Struct);
            w.WriteStructureStart();
            w.WriteInt32(_icon.Width);
            w.WriteInt32(_icon.Height);
            w.WriteArray(_icon.Pixels);
            w.WriteArrayEnd(outer);
        }

        private static readonly ReadOnlyMemory<byte> SniIntrospectXmlBytes = System.Text.Encoding.UTF8.GetBytes(
            "<interface name=\"org.kde.StatusNotifierItem\">" +
            "<method name=\"Activate\">" +
            "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>" +
            "</method>" +
            "<method name=\"SecondaryActivate\">" +
            "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>" +
            "</method>" +
            "<method name=\"ContextMenu\">" +
            "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>" +
            "</method>" +
            "<property name=\"Category\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Id\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Title\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Status\" type=\"s\" access=\"read\"/>" +
            "<property name=\"IconPixmap\" type=\"a(iiay)\" access=\"read\"/>" +
            "<property name=\"Menu\" type=\"o\" access=\"read\"/>" +
            "<property name=\"ItemIsMenu\" type=\"b\" access=\"read\"/>" +
            "</interface>");

        private static void Reply(MethodContext context, string signature)
        {
            // Calls flagged as expecting no reply get nothing back.
            if (context.NoReplyExpected)
                return;

            using var writer = context.CreateReplyWriter(signature);
            context.Reply(writer.CreateMessage());
        }
    }

    // ---- dbusmenu ----------------------------------------------------

    /// <summary>
    /// com.canonical.dbusmenu. GetLayout materializes the current model on
    /// every call, so the layout always reflects live recording state.
    /// </summary>
    private sealed class DbusMenuHandler : IMethodHandler
    {
        private readonly StatusNotifierTray _owner;

        public DbusMenuHandler(StatusNotifierTray owner)
        {
            _owner = owner;
        }

        public string Path => MenuPath;

        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var member = context.Request.MemberAsString;
            try
            {
                switch (member)
                {
                    case "GetLayout":
                        ReplyLayout(context);
                        break;
                    case "GetGroupProperties":
                        ReplyGroupProperties(context);
                        break;
                    case "Event":
                        HandleEvent(context);
                        break;
                    case "EventGroup":
                        HandleEventGroup(context);
                        break;
                    case "AboutToShow":
                        ReplyAboutToShow(context);
                        break;
                    case "GetProperty":
                        // Acknowledged with an empty reply.
                        ReplyEmpty(context);
                        break;
                    case "Introspect":
                        context.ReplyIntrospectXml([MenuIntrospectXmlBytes]);
                        break;
                    default:
                        context.ReplyError(
                            "org.freedesktop.DBus.Error.UnknownMethod",
                            member!);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("dbusmenu handler failed (" + member + "): " + ex.GetType().Name, category: "tray");
                try
                {
                    context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error");
                }
                catch
                {
                    // already answered / noreply expected — nothing else
                    // to do from a bus receive Task.
                }
            }

            return ValueTask.CompletedTask;
        }

        private void ReplyLayout(MethodContext context)
        {
            var body = context.Request.GetBodyReader();
            // GetLayout's (parent id, depth, property names): the names are not read, and every
            // node always carries its full property set.
            var parentId = body.ReadInt32();
            var recursionDepth = body.ReadInt32();

            var revision = (uint)_owner.CurrentMenuRevision;
            var top = _owner.BuildTopLevel();
            var writer = context.CreateReplyWriter("u(ia{sv}av)");
            try
            {
                writer.WriteUInt32(revision);

                // Root (id 0) reports a synthetic root whose children are
                // the top-level items; a known id reports that node; an
                // unknown id reports an empty node with that id.
                var target = FindNode(top, parentId, out var isRoot);
                if (isRoot)
                {
                    // The synthetic root has no label and carries children-display submenu because
                    // its child list is non-empty.
                    var synthetic = new Node { Id = 0 };
                    synthetic.Children.AddRange(top);
                    WriteNodeStruct(ref writer, synthetic, recursionDepth);
                }
                else if (target is not null)
                {
                    WriteNodeStruct(ref writer, target, recursionDepth);
                }
                else
                {
                    // An unknown id gets an empty node with depth 0, so the reply is still
                    // well-formed.
                    WriteNodeStruct(ref writer, new Node { Id = parentId }, 0);
                }

                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static Node? FindNode(List<Node> top, int id, out bool isRoot)
        {
            // FindNode looks only two levels down, which is as deep as BuildTopLevel nests: only
            // the delay submenu has children.
            isRoot = id == 0;
            if (isRoot)
                return null;
            foreach (var n in top)
            {
                if (n.Id == id)
                    return n;
                foreach (var c in n.Children)
                {
                    if (c.Id == id)
                        return c;
                }
            }

            return null;
        }

        private static void WriteNodeStruct(ref MessageWriter w, Node node, int depth)
        {
            w.WriteStructureStart();
            w.WriteInt32(node.Id);
            WriteNodeProps(ref w, node);

            var children = w.WriteArrayStart(DBusType.Variant);
            if (node.Children.Count > 0 && depth != 0)
            {
                // Depth -1 means unlimited and stays -1. 0 writes no children. A positive depth
                // counts down per level. Depth 1 on the root lists the top-level items with empty
                // child arrays, though the delay item still says children-display submenu.
                var next = depth < 0 ? -1 : depth - 1;
                foreach (var c in node.Children)
                {
                    // Each av entry carries its own variant signature.
                    w.WriteSignature("(ia{sv}av)");
                    WriteNodeStruct(ref w, c, next);
                }
            }

            w.WriteArrayEnd(children);
        }

        private static void WriteNodeProps(ref MessageWriter w, Node node)
        {
            var props = w.WriteDictionaryStart();
            if (node.Separator)
            {
                w.WriteDictionaryEntryStart();
                w.WriteString("type");
                w.WriteVariantString("separator");
            }
            else
            {
                if (node.Label is not null)
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString("label");
                    w.WriteVariantString(node.Label);
                }

                w.WriteDictionaryEntryStart();
                w.WriteString("enabled");
                w.WriteVariantBool(node.Enabled);
                w.WriteDictionaryEntryStart();
                w.WriteString("visible");
                w.WriteVariantBool(true);
                // Submenu container: the property together with a
                // non-empty child list.
                if (node.Children.Count > 0)
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString("children-display");
                    w.WriteVariantString("submenu");
                }
            }

            w.WriteDictionaryEnd(props);
        }

        private void ReplyGroupProperties(MethodContext context)
        {
            // Properties of every node — top level and submenu children —
            // in one reply.
            var top = _owner.BuildTopLevel();
            var all = new List<Node>();
            // Requested ids and property names are ignored; every node is returned, with submenu
            // children flattened in after their parent.
            foreach (var n in top)
            {
                all.Add(n);
                all.AddRange(n.Children);
            }

            var writer = context.CreateReplyWriter("a(ia{sv})");
            try
            {
                var arr = writer.WriteArrayStart(DBusType.Struct);
                foreach (var node in all)
                {
                    writer.WriteStructureStart();
                    writer.WriteInt32(node.Id);
                    WriteNodeProps(ref writer, node);
                }

                writer.WriteArrayEnd(arr);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void HandleEvent(MethodContext context)
        {
            try
            {
                var body = context.Request.GetBodyReader();
                // Only (id, event id) are read from the head of the body; the data variant and
                // timestamp are left unread. Only "clicked" dispatches.
                var id = body.ReadInt32();
                var eventId = body.ReadString();
                if (eventId == "clicked")
                {
                    _owner.Dispatch(id);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Menu event parse failed: " + ex.GetType().Name, category: "tray");
            }

            // Answered even when parsing failed, so the caller is not left waiting for a reply.
            ReplyEmpty(context);
        }

        private void HandleEventGroup(MethodContext context)
        {
            try
            {
                var body = context.Request.GetBodyReader();
                // a(isvu): each (id, event id, data, timestamp); only "clicked" dispatches.
                var events = body.ReadArrayStart(DBusType.Struct);
                while (body.HasNext(events))
                {
                    body.AlignStruct();
                    var id = body.ReadInt32();
                    var eventId = body.ReadString();
                    _ = body.ReadVariantValue();
                    _ = body.ReadUInt32();
                    if (eventId == "clicked")
                    {
                        _owner.Dispatch(id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Menu event parse failed: " + ex.GetType().Name, category: "tray");
            }

            if (context.NoReplyExpected)
                return;

            // Answered with an empty list of failed ids.
            var writer = context.CreateReplyWriter("ai");
            try
            {
                var arr = writer.WriteArrayStart(DBusType.Int32);
                writer.WriteArrayEnd(arr);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        // The menu is built eagerly, so AboutToShow always answers true.
        private static void ReplyAboutToShow(MethodContext context)
        {
            var writer = context.CreateReplyWriter("b");
            try
            {
                writer.WriteBool(true);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void ReplyEmpty(MethodContext context)
        {
            if (context.NoReplyExpected)
                return;

            // An empty signature makes a reply with no body.
            using var writer = context.CreateReplyWriter(string.Empty);
            context.Reply(writer.CreateMessage());
        }

        private static readonly ReadOnlyMemory<byte> MenuIntrospectXmlBytes = System.Text.Encoding.UTF8.GetBytes(
            "<interface name=\"com.canonical.dbusmenu\">" +
            "<method name=\"GetLayout\">" +
            "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>" +
            "<arg type=\"as\" direction=\"in\"/>" +
            "<arg type=\"u\" direction=\"out\"/>" +
            "<arg type=\"(ia{sv}av)\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"GetGroupProperties\">" +
            "<arg type=\"ai\" direction=\"in\"/><arg type=\"as\" direction=\"in\"/>" +
            "<arg type=\"a(ia{sv})\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"Event\">" +
            "<arg type=\"i\" direction=\"in\"/><arg type=\"s\" direction=\"in\"/>" +
            "<arg type=\"v\" direction=\"in\"/><arg type=\"u\" direction=\"in\"/>" +
            "</method>" +
            "<method name=\"AboutToShow\">" +
            "<arg type=\"i\" direction=\"in\"/>" +
            "<arg type=\"b\" direction=\"out\"/>" +
            "</method>" +
            "<signal name=\"LayoutUpdated\">" +
            "<arg type=\"u\"/><arg type=\"i\"/>" +
            "</signal>" +
            "</interface>");
    }

    /// <summary>
    /// The actions and state queries the tray menu invokes.
    /// </summary>
    public sealed record TrayActions(
        Action CaptureRegion,
        Action CaptureWindow,
        Action CaptureFullscreen,
        Action CaptureScroll,
        Action CaptureText,
        Action<int> CaptureDelayRegion,
        Action<int> CaptureDelayFullscreen,
        Action<int> CaptureDelayWindow,
        Action ToggleRecord,
        Action RecordRegion,
        Action OpenLast,
        Action EditLast,
        Action ShowLibrary,
        Action OpenSaveFolder,
        Action Settings,
        Action CheckForUpdates,
        Action StorageFull,
        Action Quit,
        Action LeftClick,
        Action SeeOffers,
        Func<bool> IsRecording,
        Func<bool> StorageFullActive,
        Action? ShowSharedLinks = null);
}
