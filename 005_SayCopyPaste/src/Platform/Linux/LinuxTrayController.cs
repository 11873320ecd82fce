/*
 * Exposes the app as a status-area icon on a Linux desktop over the D-Bus session bus. One
 * connection serves a StatusNotifierItem object and a DBusMenu object. Start runs StartAsync in
 * the background, which connects, installs both method handlers behind an activity-tracking
 * wrapper, watches who owns the watcher name, and registers with the watcher whenever one is
 * present. Menu rows are rebuilt on every host query from volatile fields; SetDictationContext and
 * SetTrialChip change those fields, bump _menuRevision and broadcast LayoutUpdated. Dispose sets
 * _quitting, waits a bounded quiet window for in-flight handlers, and then disposes the match and
 * the connection.
 */
using System.Reflection;
using Tmds.DBus.Protocol;

namespace SayCopyPaste.Platform.Linux;

public sealed class LinuxTrayController : ITrayController
{
    /// <summary>
    /// Bus names, object paths and interfaces used on both sides: the watcher this process calls,
    /// the item and menu objects it serves, and the bus daemon, which is used for owner lookup and
    /// owner-change signals.
    /// </summary>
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

    /// <summary>Quiet window: no tray-bus activity for this long before the connection is disposed on Quit.</summary>
    internal const int QuietWindowMs = 300;
    /// <summary>Absolute cap on the quit-time quiet-window wait.</summary>
    internal const int DrainCapMs = 1000;
    /// <summary>
    /// Poll interval of the Dispose drain loop. With DrainCapMs at 1000, the loop sleeps at most
    /// about 40 times before giving up.
    /// </summary>
    private const int DrainPollMs = 25;
    /// <summary>Debounce window for re-registering after the watcher's bus name is (re)claimed.</summary>
    internal const int ReRegisterDebounceMs = 400;

    /// <summary>
    /// Item ids are written into GetLayout replies and matched in HandleEvent and GetProperty. Id 0
    /// is the root, so none of these may be 0, and each must be unique within BuildMenuNodes.
    /// </summary>
    private const int SettingsItemId = 1;
    private const int CheckForUpdatesId = 2;
    private const int QuitItemId = 3;
    private const int HotkeyLabelId = 10;
    private const int LastTranscriptionId = 11;
    private const int CopyLastTranscriptionId = 12;
    private const int LastHeaderSepId = 18;
    private const int HistorySepId = 19;
    private const int TrialChipId = 20;
    private const int OffersItemId = 21;
    private const int TrialChipSepId = 22;

    /// <summary>
    /// Set only after ConnectAsync succeeds. It stays null when there is no session bus or the
    /// connect fails, and that turns registration, LayoutUpdated and the drain into no-ops.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// Subscription to NameOwnerChanged for the watcher name. Dispose disposes it before the
    /// connection.
    /// </summary>
    private IDisposable? _ownerWatch;
    /// <summary>
    /// The connection's unique bus name, sent as the item's service name in
    /// RegisterStatusNotifierItem.
    /// </summary>
    private string _uniqueName = string.Empty;
    /// <summary>
    /// Generation counter for debounced re-registration. Each owner change and Dispose increments
    /// it, and a pending re-register runs only if the counter still equals the value it captured.
    /// </summary>
    private int _registerEpoch;
    /// <summary>
    /// Admits one registration at a time, so a startup registration and a watcher-appeared
    /// re-registration never call the watcher concurrently.
    /// </summary>
    private readonly SemaphoreSlim _registerGate = new(1, 1);
    /// <summary>
    /// Stays 0 until the first successful registration. It is flipped with Interlocked.Exchange, so
    /// Registered fires at most once.
    /// </summary>
    private int _registeredFired;

    /// <summary>
    /// Bus-activity tracking for the quit-time quiet-window drain: the drain waits for zero
    /// in-flight handlers as well as a quiet period. <see cref="_handlerDepth"/> is nonzero while
    /// the current thread runs inside a bus handler.
    /// </summary>
    private long _lastBusActivityTicks;
    /// <summary>
    /// Number of bus method calls currently inside ActivityTrackingHandler. Dispose waits for it to
    /// reach 0.
    /// </summary>
    private int _inFlightHandlerCalls;
    /// <summary>
    /// Per-thread nesting count of ActivityTrackingHandler calls. It is static because it describes
    /// the calling thread rather than an instance. Dispose reads it to tell that it is running
    /// inside a handler.
    /// </summary>
    [ThreadStatic] private static int _handlerDepth;
    /// <summary>
    /// Dispose sets this first. Registration, signal emission and every Raise method check it, so
    /// nothing new starts or fires during shutdown.
    /// </summary>
    private volatile bool _quitting;
    /// <summary>
    /// Stops a second Dispose run and makes SetState and ShowTooltip no-ops afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Menu inputs written by SetDictationContext and SetTrialChip and read on bus dispatch. A null
    /// chip text hides the trial rows, and a null transcription shows the placeholder row instead
    /// of the preview and Copy rows.
    /// </summary>
    private volatile string _hotkeyLabel = string.Empty;
    private volatile string? _lastTranscription;
    private volatile string? _trialChipText;
    /// <summary>
    /// DBusMenu layout revision. It starts at 1 and is incremented on every menu change, and both
    /// GetLayout replies and LayoutUpdated signals carry it.
    /// </summary>
    private int _menuRevision = 1;

    /// <summary>
    /// Invoked through the Raise methods from bus dispatch, and cleared in Dispose.
    /// </summary>
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler? CopyLastTranscriptionRequested;
    public event EventHandler? QuitRequested;
    /// <summary>Raised when the trial chip or its "See offers" item is clicked.</summary>
    public event EventHandler? SeeOffersRequested;

    /// <summary>
    /// Served as the tooltip body when a host reads the ToolTip property. No signal announces
    /// changes, so hosts see new text on their next query.
    /// </summary>
    public string CurrentTooltip { get; private set; } = Tooltip(TrayState.Idle);

    /// <summary>
    /// The discarded task never surfaces an exception because StartAsync catches and logs
    /// everything itself.
    /// </summary>
    public void Start()
    {
        // `window-first`: every failure falls back past the icon, never aborts startup.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // A missing or empty session address means there is no session bus to connect to.
            var address = Address.Session;
            if (string.IsNullOrEmpty(address))
            {
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "info", "tray",
                    "No D-Bus session bus; tray unavailable — window-first (closing the window still hides to the single-instance re-open path).");
                return;
            }

            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // Assigned only after the connect succeeds, so other members never see an unconnected
            // instance.
            _connection = connection;
            _uniqueName = connection.UniqueName ?? string.Empty;

            // Starts the quiet-window clock at connect time.
            Touch();
            # pragma warning disable CS4014 // disconnect diagnostic is observational; a dead connection surfaces through handlers/registration
            // Not awaited. It completes only when the connection ends and just logs how it ended.
            LogDisconnectAsync(connection);
            // The icon is decoded once here and captured by SniItemHandler, which serves the same
            // pixmap on every IconPixmap read.
            var (width, height, argb) = LoadIconArgb();
            var itemHandler = new SniItemHandler(this, (width, height, argb));
            // Both handlers are wrapped so that every incoming call updates the activity time and
            // the in-flight count that Dispose drains on.
            connection.AddMethodHandler(new ActivityTrackingHandler(this, itemHandler));
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new DbusMenuHandler(this)));

            // Matches the bus daemon's NameOwnerChanged signal only for the watcher's name, via
            // Arg0. The callback therefore fires when a watcher appears, is replaced, or leaves.
            var matchRule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = DBusService,
                Path = DBusPath,
                Interface = DBusIface,
                Member = "NameOwnerChanged",
                Arg0 = SniWatcherService,
            };
            // Installed before the owner lookup below, so a watcher that appears after the lookup
            // still reaches OnWatcherOwnerChanged.
            _ownerWatch = await connection.AddMatchAsync(
                matchRule,
                static (Message message, object? _) =>
                {
                    // The signal body is (name, old owner, new owner). The first two strings are
                    // read only to advance the reader.
                    var body = message.GetBodyReader();
                    body.ReadString(); // name
                    body.ReadString(); // old owner
                    return body.ReadString(); // new owner
                },
                (Exception? exception, string newOwner, object? _, object? _) =>
                {
                    // Delivery errors and signals that arrive during shutdown are dropped.
                    if (exception is not null || _quitting)
                    {
                        return;
                    }
                    OnWatcherOwnerChanged(newOwner);
                },
                null,
                null,
                false,
                ObserverFlags.None).ConfigureAwait(false);

            // Null here means no watcher owns the name or the lookup failed. Either way the icon
            // stays dormant until the owner-change watch reports one.
            var owner = await GetWatcherOwnerAsync(connection).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(owner))
            {
                await RegisterWithWatcherAsync("startup").ConfigureAwait(false);
            }
            else
            {
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "info", "tray",
                    "No status-area host on the bus; window-first until one appears (closing the window still hides to the single-instance re-open path).");
            }
            #pragma warning restore CS4014
        }
        catch (Exception ex)
        {
            // If the failure comes after _connection was assigned, that connection stays stored
            // and Dispose still disposes it.
            SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                "warning", "tray",
                "Tray registration failed; window-first (closing the window still hides to the single-instance re-open path).", ex);
        }
    }

    /// <summary>
    /// Asks the bus daemon who owns the watcher name. The daemon answers with an error when the
    /// name has no owner, so the catch maps both "no watcher" and any call failure to null.
    /// </summary>
    private static async Task<string?> GetWatcherOwnerAsync(Connection connection)
    {
        try
        {
            return await connection.CallMethodAsync(
                BuildGetNameOwnerMessage(connection),
                static (message, _) => message.GetBodyReader().ReadString(),
                null)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs on the signal callback for each owner change. Example: owners announced at t=0 and
    /// t=100 ms take epochs 1 and 2. At t=400 ms the first task sees epoch 2 and returns, and only
    /// the second registers, at t=500 ms.
    /// </summary>
    private void OnWatcherOwnerChanged(string newOwner)
    {
        // An empty new owner means the name was released, so there is nothing to register with
        // until another owner appears.
        if (string.IsNullOrEmpty(newOwner))
        {
            SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                "info", "tray", "Status-area host left the bus; icon dormant until a new one appears.");
            return;
        }

        // Debounced: only the last owner change within the window re-registers.
        var epoch = Interlocked.Increment(ref _registerEpoch);
        // Runs off the signal callback so the delay and the registration never hold up bus
        // dispatch. Exceptions are swallowed because nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReRegisterDebounceMs).ConfigureAwait(false);
                // Dispose also bumps the epoch, so a pending re-register stops here after
                // shutdown.
                if (_quitting || Volatile.Read(ref _registerEpoch) != epoch)
                {
                    return;
                }
                await RegisterWithWatcherAsync("watcher-appeared").ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Registers the item with the current watcher under the gate, trying at most twice; reason
    /// only labels log lines. A second failure is logged and leaves the icon dormant until the next
    /// owner change starts another attempt.
    /// </summary>
    private async Task RegisterWithWatcherAsync(string reason)
    {
        // Read once so both attempts use the same connection.
        var connection = _connection;
        if (connection is null || _quitting)
        {
            return;
        }

        await _registerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // If attempt 1 fails while not quitting, the loop waits 750 ms and tries again. If
            // attempt 2 fails, the logging catch runs and the loop ends. If attempt 1 fails during
            // shutdown, the logging catch runs and the quitting check on attempt 2 returns.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                if (_quitting)
                {
                    return;
                }
                try
                {
                    // Registers by unique connection name; hosts then reach the item object served
                    // at SniItemPath on this connection.
                    string uniqueName = _uniqueName;
                    await connection.CallMethodAsync(
                        BuildRegisterMessage(connection, uniqueName)).ConfigureAwait(false);
                    // A successful call counts as bus activity for the drain.
                    Touch();
                    SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                        "info", "tray", $"StatusNotifierItem registered ({reason}).");
                    // The event fires only on the first success. Later re-registrations after a
                    // watcher restart log but raise nothing.
                    if (Interlocked.Exchange(ref _registeredFired, 1) == 0)
                    {
                        Registered?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
                catch (Exception) when (attempt == 1 && !_quitting)
                {
                    // Retry once after a short settle delay.
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                        "warning", "tray",
                        $"Tray registration failed ({reason}); icon dormant until a watcher accepts us.", ex);
                }
            }
        }
        finally
        {
            // Released in finally, so a failed or early-returning registration never blocks later
            // ones.
            _registerGate.Release();
        }
    }

    /// <summary>
    /// Only replaces the tooltip text; nothing is sent on the bus.
    /// </summary>
    public void SetState(TrayState state)
    {
        if (_disposed)
        {
            return;
        }
        CurrentTooltip = Tooltip(state);
    }

    public void ShowTooltip(string text)
    {
        if (_disposed)
        {
            return;
        }
        // Blank or whitespace-only text falls back to the bare title.
        CurrentTooltip = string.IsNullOrWhiteSpace(text) ? "SayCopyPaste" : text;
    }

    private static string Tooltip(TrayState state) => state switch
    {
        TrayState.Idle => "SayCopyPaste — hold your dictation key to talk",
        TrayState.Recording => "SayCopyPaste — listening…",
        TrayState.Transcribing => "SayCopyPaste — transcribing…",
        TrayState.Error => "SayCopyPaste — something went wrong",
        _ => "SayCopyPaste",
    };

    /// <summary>
    /// The Raise methods are called by the item and menu handlers during bus dispatch, so
    /// subscribers run there too. Each one is suppressed once _quitting is set.
    /// </summary>
    internal void RaiseOpenSettings()
    {
        if (!_quitting)
        {
            OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseCheckForUpdates()
    {
        if (!_quitting)
        {
            CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseCopyLastTranscription()
    {
        if (!_quitting)
        {
            CopyLastTranscriptionRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseQuit()
    {
        if (!_quitting)
        {
            QuitRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseSeeOffers()
    {
        if (!_quitting)
        {
            SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Snapshots read by the menu handler. MenuRevision uses a volatile read because _menuRevision
    /// is written with Interlocked.
    /// </summary>
    internal string HotkeyLabel => _hotkeyLabel;
    internal string? LastTranscription => _lastTranscription;
    internal int MenuRevision => Volatile.Read(ref _menuRevision);

    /// <summary>
    /// Rebuilds the flat list of top-level rows from the current fields on every call, so each host
    /// query sees the latest state. There are 7 rows with no chip and no transcription, and 11 with
    /// both, which matches the list capacity.
    /// </summary>
    internal MenuNode[] BuildMenuNodes()
    {
        var nodes = new List<MenuNode>(11);

        // Trial chip: the remaining-time chip + "See offers", above the hotkey row.
        var trialChip = _trialChipText;
        if (trialChip is not null)
        {
            nodes.Add(new MenuNode(TrialChipId, trialChip, Enabled: true, Separator: false));
            nodes.Add(new MenuNode(OffersItemId, "See offers", Enabled: true, Separator: false));
            nodes.Add(new MenuNode(TrialChipSepId, null, Enabled: false, Separator: true));
        }

        var hotkeyLabel = _hotkeyLabel;
        // The row is disabled, so hosts show it as a label rather than a clickable item.
        nodes.Add(new MenuNode(
            HotkeyLabelId,
            string.IsNullOrWhiteSpace(hotkeyLabel) ? "Hold your trigger to dictate" : $"Hold {EscapeLabel(hotkeyLabel)} to dictate",
            Enabled: false,
            Separator: false));
        nodes.Add(new MenuNode(LastHeaderSepId, null, Enabled: false, Separator: true));

        // With no transcription, a single disabled placeholder replaces both the preview row and
        // the Copy row.
        var lastTranscription = _lastTranscription;
        if (lastTranscription is null)
        {
            nodes.Add(new MenuNode(LastTranscriptionId, "No transcriptions yet", Enabled: false, Separator: false));
        }
        else
        {
            // Only the Copy row is clickable; the preview row is disabled.
            nodes.Add(new MenuNode(LastTranscriptionId, $"Last: {Preview(lastTranscription)}", Enabled: false, Separator: false));
            nodes.Add(new MenuNode(CopyLastTranscriptionId, "Copy last transcription", Enabled: true, Separator: false));
        }

        nodes.Add(new MenuNode(HistorySepId, null, Enabled: false, Separator: true));
        nodes.Add(new MenuNode(SettingsItemId, "Settings…", Enabled: true, Separator: false));
        nodes.Add(new MenuNode(CheckForUpdatesId, "Check for Updates…", Enabled: true, Separator: false));
        nodes.Add(new MenuNode(QuitItemId, "Quit SayCopyPaste", Enabled: true, Separator: false));
        return nodes.ToArray();
    }

    /// <summary>
    /// Doubles every underscore because the menu protocol reads a single underscore as an
    /// access-key marker. For example, "Ctrl_Space" becomes "Ctrl__Space" and displays as typed.
    /// </summary>
    private static string EscapeLabel(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    /// <summary>
    /// Produces a one-line label: newlines, carriage returns and tabs become spaces, the ends are
    /// trimmed, and text longer than 48 characters is cut.
    /// </summary>
    private static string Preview(string text)
    {
        var flattened = text
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Replace('\t', ' ')
            .Trim();
        const int max = 48;
        // Example: a 60-character string keeps its first 47 characters, drops trailing spaces and
        // gains "…", giving at most 48. Escaping runs afterwards, so doubled underscores don't
        // count toward the limit.
        if (flattened.Length > max)
        {
            flattened = flattened[..(max - 1)].TrimEnd() + "…";
        }
        return EscapeLabel(flattened);
    }

    /// <summary>
    /// A null hotkey becomes empty and a blank transcription becomes null, so calls with equivalent
    /// values compare equal and send nothing. A real change bumps the revision and broadcasts
    /// LayoutUpdated.
    /// </summary>
    public void SetDictationContext(string hotkeyLabel, string? lastTranscription)
    {
        var normalizedHotkey = hotkeyLabel ?? string.Empty;
        var normalizedLast = string.IsNullOrWhiteSpace(lastTranscription) ? null : lastTranscription;
        if (_hotkeyLabel == normalizedHotkey && _lastTranscription == normalizedLast)
        {
            return;
        }
        _hotkeyLabel = normalizedHotkey;
        _lastTranscription = normalizedLast;
        var revision = Interlocked.Increment(ref _menuRevision);
        EmitLayoutUpdated(revision);
    }

    public void SetTrialChip(TimeSpan? remaining)
    {
        // A null remaining time removes the trial rows. Otherwise the ChipText result is escaped
        // for the menu, and only a change in that final text bumps the revision and signals.
        var chip = remaining is { } left
            ? EscapeLabel(TaldaTo.Onboarding.OnboardingCopy.ChipText(left))
            : null;
        if (_trialChipText == chip)
        {
            return;
        }
        _trialChipText = chip;
        EmitLayoutUpdated(Interlocked.Increment(ref _menuRevision));
    }

    /// <summary>
    /// Emits the menu's <c>LayoutUpdated</c> signal for <paramref name="revision"/>; send failures
    /// are swallowed.
    /// </summary>
    private void EmitLayoutUpdated(int revision)
    {
        // Does nothing before a connection exists or during shutdown.
        var connection = _connection;
        if (connection is null || _quitting)
        {
            return;
        }
        try
        {
            // The signal counts as bus activity, so the drain waits out its quiet window.
            Touch();
            // TrySendMessage queues the signal without awaiting. Its parent id of 0 tells hosts to
            // refetch from the root.
            connection.TrySendMessage(BuildLayoutUpdatedSignal(connection, revision));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Decodes the embedded PNG with SkiaSharp into the byte layout the IconPixmap property
    /// carries: rows top to bottom, each pixel as alpha, red, green, blue. A 256×256 image yields
    /// 256·256·4 = 262,144 bytes.
    /// </summary>
    private static (int Width, int Height, byte[] Argb) LoadIconArgb()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SayCopyPaste.Assets.saycopypaste-icon-256.png");
            if (stream is not null)
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                using var bitmap = SkiaSharp.SKBitmap.Decode(memory.ToArray());
                if (bitmap is not null)
                {
                    var width = bitmap.Width;
                    var height = bitmap.Height;
                    // Four bytes per pixel; offset advances by exactly that many per pixel, so the
                    // buffer ends full.
                    var argb = new byte[width * height * 4];
                    var offset = 0;
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var pixel = bitmap.GetPixel(x, y);
                            argb[offset++] = pixel.Alpha;
                            argb[offset++] = pixel.Red;
                            argb[offset++] = pixel.Green;
                            argb[offset++] = pixel.Blue;
                        }
                    }
                    return (width, height, argb);
                }
            }
        }
        catch (Exception ex)
        {
            SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                "warning", "tray", "Tray icon decode failed; using generic icon.", ex);
        }
        // Reached when the resource is missing, decoding returns null, or anything throws. The
        // result is a 1×1 pixmap.
        return (1, 1, new byte[4]);
    }

    /// <summary>
    /// Flags are set first so no new registration, signal or Raise starts. The drain runs next,
    /// then the owner watch and the connection are disposed. Events are cleared last so no
    /// subscriber is held.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _quitting = true;
        // Invalidates any debounced re-register still waiting in OnWatcherOwnerChanged.
        Interlocked.Increment(ref _registerEpoch);

        try
        {
            // Quiet-window drain before the disconnect below: wait (capped) until no handler is in
            // flight and the bus has been quiet for the quiet window, so a late reply is not lost.
            // Skipped when disposing from inside a bus handler, where the in-flight count never
            // reaches zero.
            if (_connection is not null && _handlerDepth == 0)
            {
                // Example: if a handler finishes 100 ms into the wait, the loop exits once 300 ms
                // pass with no Touch, around 400 ms. If the bus stays busy, it gives up at 1000
                // ms. Thread.Sleep blocks the calling thread throughout.
                var deadline = Environment.TickCount64 + DrainCapMs;
                while (Environment.TickCount64 < deadline)
                {
                    if (Volatile.Read(ref _inFlightHandlerCalls) == 0
                        && Environment.TickCount64 - Volatile.Read(ref _lastBusActivityTicks) >= QuietWindowMs)
                    {
                        break;
                    }
                    Thread.Sleep(DrainPollMs);
                }
            }
        }
        catch
        {
        }

        try
        {
            // Removed before the connection so no owner-change callback runs against a closing
            // connection.
            _ownerWatch?.Dispose();
        }
        catch
        {
        }
        try
        {
            // Graceful stream shutdown via the Connection's dispose path.
            _connection?.Dispose();
        }
        catch
        {
        }

        // Clearing the handlers releases subscribers and keeps any late Raise from reaching them.
        OpenSettingsRequested = null;
        CheckForUpdatesRequested = null;
        CopyLastTranscriptionRequested = null;
        QuitRequested = null;
        SeeOffersRequested = null;
        Registered = null;
    }

    // -------------------------------------------------------------------
    // StatusNotifierItem (org.kde.StatusNotifierItem at /StatusNotifierItem)
    // -------------------------------------------------------------------

    /// <summary>
    /// Introspection XML served to tray-host proxies for our SNI item path.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> SniIntrospectXmlBytes =
        System.Text.Encoding.UTF8.GetBytes(
            "<interface name=\"org.kde.StatusNotifierItem\">"
            + "<method name=\"Activate\">"
            + "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>"
            + "</method>"
            + "<method name=\"SecondaryActivate\">"
            + "<arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/>"
            + "</method>"
            + "<property name=\"Category\" type=\"s\" access=\"read\"/>"
            + "<property name=\"Id\" type=\"s\" access=\"read\"/>"
            + "<property name=\"Title\" type=\"s\" access=\"read\"/>"
            + "<property name=\"Status\" type=\"s\" access=\"read\"/>"
            + "<property name=\"IconPixmap\" type=\"a(iiay)\" access=\"read\"/>"
            + "<property name=\"ToolTip\" type=\"(sa(iiay)ss)\" access=\"read\"/>"
            + "<property name=\"Menu\" type=\"o\" access=\"read\"/>"
            + "</interface>");

    /// <summary>
    /// Serves the StatusNotifierItem object. Property reads arrive through the Properties
    /// interface, Activate and SecondaryActivate open settings, Scroll is acknowledged, Introspect
    /// returns the static XML, and anything else gets UnknownMethod. The icon is the pixmap decoded
    /// at startup.
    /// </summary>
    private sealed class SniItemHandler(LinuxTrayController owner, (int Width, int Height, byte[] Argb) icon) : IMethodHandler
    {
        public string Path => SniItemPath;

        /// <summary>
        /// Handlers run inline on dispatch; every reply here is built without awaiting.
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
                // Malformed incoming bodies and race shutdowns must become an error reply,
                // never an exception that tears down the connection dispatcher.
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "warning", "tray",
                    $"SNI item handler failed ({context.Request.MemberAsString}): {ex.GetType().Name}: {ex.Message} @ {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}",
                    ex);
                // The error reply can itself fail, for example on a closing connection, so that is
                // swallowed too.
                try
                {
                    context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error");
                }
                catch
                {
                }
                return ValueTask.CompletedTask;
            }
        }

        private ValueTask HandleMethodCore(MethodContext context)
        {
            var request = context.Request;
            var iface = request.InterfaceAsString;
            var member = request.MemberAsString;

            // The Get body is (interface, property). The interface is skipped, so a property name
            // gets the same answer whatever interface is asked for.
            if (iface == PropsIface && member == "Get")
            {
                var body = request.GetBodyReader();
                body.ReadString(); // interface_name
                var property = body.ReadString();
                ReplyProperty(context, property);
                return ValueTask.CompletedTask;
            }
            // The GetAll body is not read; every listed property is returned.
            if (iface == PropsIface && member == "GetAll")
            {
                ReplyAllProperties(context);
                return ValueTask.CompletedTask;
            }
            // Both primary and secondary activation open settings, and the reply is empty.
            if (iface == SniItemIface && (member == "Activate" || member == "SecondaryActivate"))
            {
                owner.RaiseOpenSettings();
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }
            if (iface == SniItemIface && member == "Scroll")
            {
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }
            // Matched on member only, whatever the interface.
            if (member == "Introspect")
            {
                context.ReplyIntrospectXml([SniIntrospectXmlBytes]);
                return ValueTask.CompletedTask;
            }
            context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", $"{iface}.{member}");
            return ValueTask.CompletedTask;
        }

        private void ReplyProperty(MethodContext context, string? prop)
        {
            // The reply signature is a single variant, filled by WritePropertyVariant.
            var writer = context.CreateReplyWriter(Variant);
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

        private void ReplyAllProperties(MethodContext context)
        {
            // The reply is a{sv}, with one entry per name in props; each value comes from the same
            // switch that Get uses.
            var writer = context.CreateReplyWriter(DictStringVar);
            try
            {
                var dictHeader = writer.WriteDictionaryStart();
                // Includes IconName and ItemIsMenu, which the introspection XML doesn't list; Get
                // answers them as well.
                string[] props =
                [
                    "Category", "Id", "Title", "Status", "IconName", "IconPixmap", "ToolTip", "Menu", "ItemIsMenu",
                ];
                foreach (var prop in props)
                {
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString(prop);
                    WritePropertyVariant(ref writer, prop);
                }
                writer.WriteDictionaryEnd(dictHeader);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Writes one variant for a property name. Unknown or null names become an empty-string
        /// variant rather than an error. Menu gives hosts the object path of the DBusMenu object.
        /// </summary>
        private void WritePropertyVariant(ref MessageWriter w, string? prop)
        {
            switch (prop)
            {
                case "Category":
                    w.WriteVariantString("ApplicationStatus");
                    return;
                case "Id":
                    w.WriteVariantString("dev.lanvabex.saycopypaste");
                    return;
                case "Title":
                    w.WriteVariantString("SayCopyPaste");
                    return;
                case "Status":
                    w.WriteVariantString("Active");
                    return;
                case "IconName":
                    w.WriteVariantString(string.Empty);
                    return;
                case "Menu":
                    w.WriteVariantObjectPath(MenuPath);
                    return;
                case "ItemIsMenu":
                    w.WriteVariantBool(false);
                    return;
                case "IconPixmap":
                    WriteIconPixmapVariant(ref w);
                    return;
                case "ToolTip":
                    WriteToolTipVariant(ref w);
                    return;
                default:
                    w.WriteVariantString(string.Empty);
                    return;
            }
        }

        /// <summary>
        /// Writes the variant signature, then an array holding a single (width, height, bytes)
        /// struct built from the decoded icon.
        /// </summary>
        private void WriteIconPixmapVariant(ref MessageWriter w)
        {
            w.WriteSignature(IconPixmapSignature);
            var outer = w.WriteArrayStart(DBusType.Struct);
            w.WriteStructureStart();
            w.WriteInt32(icon.Width);
            w.WriteInt32(icon.Height);
            w.WriteArray(icon.Argb);
            w.WriteArrayEnd(outer);
        }

        /// <summary>
        /// The tooltip struct holds an empty icon name, an empty pixmap array, the title, and
        /// CurrentTooltip as the body, read at the moment of the query.
        /// </summary>
        private void WriteToolTipVariant(ref MessageWriter w)
        {
            w.WriteSignature(ToolTipSignature);
            w.WriteStructureStart();
            w.WriteString(string.Empty);
            var pixmaps = w.WriteArrayStart(DBusType.Struct);
            w.WriteArrayEnd(pixmaps);
            w.WriteString("SayCopyPaste");
            w.WriteString(owner.CurrentTooltip);
        }

        /// <summary>
        /// Sends an empty-bodied reply unless the caller flagged that no reply is expected.
        /// </summary>
        private static void Reply(MethodContext context, string? signature)
        {
            if (context.NoReplyExpected)
            {
                return;
            }
            using var writer = context.CreateReplyWriter(signature);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Reply signatures: a variant for Get, a string-to-variant dictionary for GetAll, and the
        /// inner types written after WriteSignature.
        /// </summary>
        private const string Variant = "v";
        private const string DictStringVar = "a{sv}";
        private const string IconPixmapSignature = "a(iiay)";
        private const string ToolTipSignature = "(sa(iiay)ss)";
    }

    // -------------------------------------------------------------------
    // com.canonical.dbusmenu (/MenuBar)
    // -------------------------------------------------------------------

    /// <summary>
    /// Introspection XML for the DBusMenu object served at <c>/MenuBar</c>.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> MenuIntrospectXmlBytes =
        System.Text.Encoding.UTF8.GetBytes(
            "<interface name=\"com.canonical.dbusmenu\">"
            + "<method name=\"GetLayout\">"
            + "<arg type=\"i\" direction=\"in\"/>"
            + "<arg type=\"i\" direction=\"in\"/>"
            + "<arg type=\"as\" direction=\"in\"/>"
            + "<arg type=\"u\" direction=\"out\"/>"
            + "<arg type=\"(ia{sv}av)\" direction=\"out\"/>"
            + "</method>"
            + "<method name=\"Event\">"
            + "<arg type=\"i\" direction=\"in\"/>"
            + "<arg type=\"s\" direction=\"in\"/>"
            + "<arg type=\"v\" direction=\"in\"/>"
            + "<arg type=\"u\" direction=\"in\"/>"
            + "</method>"
            + "<method name=\"EventGroup\">"
            + "<arg type=\"a(isvu)\" direction=\"in\"/>"
            + "<arg type=\"ai\" direction=\"out\"/>"
            + "</method>"
            + "<method name=\"GetGroupProperties\">"
            + "<arg type=\"ai\" direction=\"in\"/>"
            + "<arg type=\"as\" direction=\"in\"/>"
            + "<arg type=\"a(ia{sv})\" direction=\"out\"/>"
            + "</method>"
            + "<method name=\"GetProperty\">"
            + "<arg type=\"i\" direction=\"in\"/>"
            + "<arg type=\"s\" direction=\"in\"/>"
            + "<arg type=\"v\" direction=\"out\"/>"
            + "</method>"
            + "<method name=\"AboutToShow\">"
            + "<arg type=\"i\" direction=\"in\"/>"
            + "<arg type=\"b\" direction=\"out\"/>"
            + "</method>"
            + "</interface>");

    /// <summary>
    /// One top-level menu row. A separator carries no label, and Enabled controls whether it is
    /// clickable.
    /// </summary>
    internal readonly record struct MenuNode(int Id, string? Label, bool Enabled, bool Separator);

    /// <summary>
    /// Serves the DBusMenu object at MenuPath. Each method rebuilds the node list from the
    /// controller, so replies reflect the current state, and unknown members get UnknownMethod.
    /// </summary>
    private sealed class DbusMenuHandler(LinuxTrayController owner) : IMethodHandler
    {
        public string Path => MenuPath;

        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var member = context.Request.MemberAsString;
            switch (member)
            {
                case "GetLayout":
                    ReplyLayout(context);
                    break;
                case "Event":
                    HandleEvent(context);
                    break;
                case "EventGroup":
                    ReplyEventGroup(context);
                    break;
                case "AboutToShow":
                    ReplyAboutToShow(context);
                    break;
                case "GetGroupProperties":
                    ReplyGroupProperties(context);
                    break;
                case "GetProperty":
                    ReplyGetProperty(context);
                    break;
                case "Introspect":
                    context.ReplyIntrospectXml([MenuIntrospectXmlBytes]);
                    break;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", member);
                    break;
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// GetLayout's arguments are not read. The reply is the whole tree: a root with id 0 and
        /// children-display "submenu", plus one child per node, each with an empty child array. The
        /// revision is read before the nodes are built.
        /// </summary>
        private void ReplyLayout(MethodContext context)
        {
            var revision = owner.MenuRevision;
            var nodes = owner.BuildMenuNodes();
            var writer = context.CreateReplyWriter("u(ia{sv}av)");
            try
            {
                // The revision is cast to uint for the u field; it starts at 1.
                writer.WriteUInt32((uint)revision);
                writer.WriteStructureStart();
                writer.WriteInt32(0);
                WriteProps(ref writer, ("children-display", "submenu"));
                var children = writer.WriteArrayStart(DBusType.Variant);
                foreach (var node in nodes)
                {
                    // Children sit in an av array, so each is written as a variant with an
                    // explicit signature.
                    writer.WriteSignature("(ia{sv}av)");
                    writer.WriteStructureStart();
                    writer.WriteInt32(node.Id);
                    WriteItemProps(ref writer, node);
                    var grandChildren = writer.WriteArrayStart(DBusType.Variant);
                    writer.WriteArrayEnd(grandChildren);
                }
                writer.WriteArrayEnd(children);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Reads (id, event kind) and acts only on "clicked". Other kinds are ignored, as are ids
        /// without a case, such as disabled labels and separators. A reply is sent even when the
        /// body can't be parsed.
        /// </summary>
        private void HandleEvent(MethodContext context)
        {
            try
            {
                var reader = context.Request.GetBodyReader();
                var id = reader.ReadInt32();
                var eventKind = reader.ReadString();
                if (eventKind == "clicked")
                {
                    switch (id)
                    {
                        case SettingsItemId:
                            owner.RaiseOpenSettings();
                            break;
                        case CheckForUpdatesId:
                            owner.RaiseCheckForUpdates();
                            break;
                        case QuitItemId:
                            owner.RaiseQuit();
                            break;
                        case CopyLastTranscriptionId:
                            owner.RaiseCopyLastTranscription();
                            break;
                        // The chip row and "See offers" raise the same event.
                        case TrialChipId or OffersItemId:
                            owner.RaiseSeeOffers();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "warning", "tray", "Menu event parse failed.", ex);
            }
            ReplyEmpty(context, "Event");
        }

        /// <summary>
        /// Replies with an empty error-id array without processing the grouped events, so clicks
        /// delivered through EventGroup raise nothing.
        /// </summary>
        private void ReplyEventGroup(MethodContext context)
        {
            if (context.NoReplyExpected)
            {
                return;
            }
            using var writer = context.CreateReplyWriter("ai");
            var array = writer.WriteArrayStart(DBusType.Int32);
            writer.WriteArrayEnd(array);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// An empty requested-id list means every item. An unreadable body counts as empty, so the
        /// reply then covers the root and all nodes. The property-name argument is not read.
        /// </summary>
        private void ReplyGroupProperties(MethodContext context)
        {
            var requestedIds = ReadIdArray(context);
            var nodes = owner.BuildMenuNodes();
            var writer = context.CreateReplyWriter("a(ia{sv})");
            try
            {
                var array = writer.WriteArrayStart(DBusType.Struct);
                if (Wanted(0))
                {
                    writer.WriteStructureStart();
                    writer.WriteInt32(0);
                    WriteProps(ref writer, ("children-display", "submenu"));
                }
                foreach (var node in nodes)
                {
                    if (!Wanted(node.Id))
                    {
                        continue;
                    }
                    writer.WriteStructureStart();
                    writer.WriteInt32(node.Id);
                    WriteItemProps(ref writer, node);
                }
                writer.WriteArrayEnd(array);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }

            // Example: ids [0, 12] return the root and the Copy row, the latter only while a
            // transcription exists.
            bool Wanted(int id) => requestedIds.Length == 0 || Array.IndexOf(requestedIds, id) >= 0;
        }

        /// <summary>
        /// If parsing fails, id stays 0 and the name stays empty, which falls through to the
        /// InvalidArgs branch.
        /// </summary>
        private void ReplyGetProperty(MethodContext context)
        {
            int id = 0;
            var propertyName = string.Empty;
            try
            {
                var reader = context.Request.GetBodyReader();
                id = reader.ReadInt32();
                propertyName = reader.ReadString();
            }
            catch
            {
            }

            // Rebuilds the nodes on each lookup and returns null when the id isn't in the current
            // menu.
            MenuNode? Find(int wantId)
            {
                var nodes = owner.BuildMenuNodes();
                foreach (var candidate in nodes)
                {
                    if (candidate.Id == wantId)
                    {
                        return candidate;
                    }
                }
                return null;
            }

            switch (propertyName)
            {
                case "label":
                {
                    var node = Find(id);
                    // Separators and unknown ids report an empty label.
                    ReplyStringVariant(context, node is { Separator: false } n ? (n.Label ?? string.Empty) : string.Empty);
                    return;
                }
                case "children-display":
                    // Only the root reports a submenu; every other id reports empty.
                    ReplyStringVariant(context, id == 0 ? "submenu" : string.Empty);
                    return;
                case "type":
                {
                    var node = Find(id);
                    ReplyStringVariant(context, node is { Separator: true } ? "separator" : "standard");
                    return;
                }
                case "enabled":
                {
                    var node = Find(id);
                    // Root id 0 counts as enabled; missing ids and separators report disabled.
                    ReplyBoolVariant(context, (node is { Separator: false, Enabled: true }) || id == 0);
                    return;
                }
                case "visible":
                    // Every id, known or not, reports visible.
                    ReplyBoolVariant(context, true);
                    return;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.InvalidArgs", $"unknown menu property '{propertyName}'");
                    return;
            }
        }

        private static void ReplyStringVariant(MethodContext context, string value)
        {
            using var writer = context.CreateReplyWriter("v");
            writer.WriteVariantString(value);
            context.Reply(writer.CreateMessage());
        }

        private static void ReplyBoolVariant(MethodContext context, bool value)
        {
            using var writer = context.CreateReplyWriter("v");
            writer.WriteVariantBool(value);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Answers false, so the host isn't told to refetch before opening; changes reach it
        /// through revisions and LayoutUpdated instead.
        /// </summary>
        private static void ReplyAboutToShow(MethodContext context)
        {
            using var writer = context.CreateReplyWriter("b");
            writer.WriteBool(false);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Empty reply with no body, skipped when the caller expects none.
        /// </summary>
        private static void ReplyEmpty(MethodContext context, string member)
        {
            if (context.NoReplyExpected)
            {
                return;
            }
            using var writer = context.CreateReplyWriter(string.Empty);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Returns an empty array on a parse failure, which ReplyGroupProperties reads as all ids.
        /// </summary>
        private static int[] ReadIdArray(MethodContext context)
        {
            try
            {
                return context.Request.GetBodyReader().ReadArrayOfInt32();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Writes an a{sv} of string-valued entries; here it holds the root's children-display.
        /// </summary>
        private static void WriteProps(ref MessageWriter w, params (string Key, string Value)[] props)
        {
            var dict = w.WriteDictionaryStart();
            foreach (var (key, value) in props)
            {
                w.WriteDictionaryEntryStart();
                w.WriteString(key);
                w.WriteVariantString(value);
            }
            w.WriteDictionaryEnd(dict);
        }

        /// <summary>
        /// Separators carry only type=separator. Other rows carry label, plus enabled=false only
        /// when disabled, so enabled rows omit the key.
        /// </summary>
        private static void WriteItemProps(ref MessageWriter w, MenuNode node)
        {
            var dict = w.WriteDictionaryStart();
            if (node.Separator)
            {
                w.WriteDictionaryEntryStart();
                w.WriteString("type");
                w.WriteVariantString("separator");
            }
            else
            {
                w.WriteDictionaryEntryStart();
                w.WriteString("label");
                w.WriteVariantString(node.Label ?? string.Empty);
                if (!node.Enabled)
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString("enabled");
                    w.WriteVariantBool(false);
                }
            }
            w.WriteDictionaryEnd(dict);
        }
    }

    /// <summary>
    /// Decorator placed around both handlers. It forwards path and dispatch mode, and brackets each
    /// call with the activity bookkeeping that Dispose's drain relies on.
    /// </summary>
    private sealed class ActivityTrackingHandler(LinuxTrayController owner, IMethodHandler inner) : IMethodHandler
    {
        public string Path => inner.Path;
        public bool RunMethodHandlerSynchronously(Message message) => inner.RunMethodHandlerSynchronously(message);
        public async ValueTask HandleMethodAsync(MethodContext context)
        {
            // Depth and in-flight count rise before the inner call and fall in finally. Activity
            // time is stamped at both ends, so the quiet window starts only after a call finishes.
            _handlerDepth++;
            Interlocked.Increment(ref owner._inFlightHandlerCalls);
            owner.Touch();
            try
            {
                await inner.HandleMethodAsync(context).ConfigureAwait(false);
            }
            finally
            {
                owner.Touch();
                Interlocked.Decrement(ref owner._inFlightHandlerCalls);
                _handlerDepth--;
            }
        }
    }

    /// <summary>Marks SNI bus activity for the quit-time quiet-window drain (<see cref="Dispose"/>).</summary>
    private void Touch() => Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);

    /// <summary>
    /// Completes when the connection ends. A non-null exception means an abnormal drop, logged with
    /// its first four stack frames joined by " | ".
    /// </summary>
    private static async Task LogDisconnectAsync(Connection connection)
    {
        try
        {
            var exception = await connection.DisconnectedAsync().ConfigureAwait(false);
            if (exception is not null)
            {
                var frames = exception.StackTrace?.Split('\n');
                var stackHead = frames is { Length: > 0 }
                    ? string.Join(" | ", frames.Take(4).Select(frame => frame.Trim()))
                    : "<no stack>";
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "warning", "tray",
                    $"Tray D-Bus connection dropped: {exception.GetType().Name}: {exception.Message} @@ {stackHead}",
                    exception);
            }
            else
            {
                SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
                    "info", "tray", "Tray D-Bus connection closed.");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The body is the single string argument, the watcher name; the reply carries the owner's
    /// unique name.
    /// </summary>
    private static MessageBuffer BuildGetNameOwnerMessage(Connection connection)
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
    /// Method call to the watcher whose single string argument is this connection's unique name.
    /// </summary>
    private MessageBuffer BuildRegisterMessage(Connection connection, string uniqueName)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            SniWatcherService,
            SniWatcherPath,
            SniWatcherIface,
            "RegisterStatusNotifierItem",
            "s");
        writer.WriteString(uniqueName);
        return writer.CreateMessage();
    }

    /// <summary>
    /// A null destination makes it a broadcast. The body is (revision, 0), where 0 is the root
    /// parent whose subtree changed.
    /// </summary>
    private MessageBuffer BuildLayoutUpdatedSignal(Connection connection, int revision)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(
            null,
            MenuPath,
            MenuIface,
            "LayoutUpdated",
            "ui");
        writer.WriteUInt32((uint)revision);
        writer.WriteInt32(0);
        return writer.CreateMessage();
    }

    /// <summary>Raised once, on the first successful registration with the watcher.</summary>
    public event EventHandler? Registered;
}
