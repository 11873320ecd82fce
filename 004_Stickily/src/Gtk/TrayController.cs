/*
 * Publishes a system-tray icon and its right-click menu over the D-Bus session bus, and turns the
 * host's clicks into .NET events. Start opens a private connection and registers two synchronous
 * method handlers, one for the item and one for the menu, each wrapped in an activity tracker. It
 * then subscribes to owner changes of the watcher name and registers the item if a watcher already
 * owns that name. Menu labels are rebuilt from IsProProvider and IsWindowVisibleProvider on every
 * request, and AboutToShow bumps a shared revision announced through LayoutUpdated. Dispose uses
 * the activity clock, in-flight count and quitting flag shared with the handlers to wait for the
 * bus to go quiet, and setup or registration failures are logged rather than thrown.
 */
using Stickily.Services;

namespace Stickily.Gtk;

/// <summary>
/// StatusNotifierItem tray over D-Bus (Tmds.DBus.Protocol).
/// <para>
/// Two objects on our unique bus name: <c>/StatusNotifierItem</c>
/// (<c>org.kde.StatusNotifierItem</c> — Activate/SecondaryActivate toggle,
/// Scroll no-op, and Properties.Get/GetAll serving
/// Category/Id/Title/Status/IconName/IconPixmap/Menu/ItemIsMenu) and
/// <c>/MenuBar</c> (the dbusmenu right-click menu: Open/Hide Sticki.ly, New
/// Sticki, Auto Sticki…, Settings…, Check for Updates…, trial/Active, Quit).
/// </para>
/// <para>
/// Lifecycle: register again whenever the watcher's owner changes, since the
/// old registration is gone with the old watcher. Dispose drains bus
/// activity for a short quiet window before disconnecting.
/// </para>
/// </summary>
internal sealed class TrayController : IDisposable
{
    /// <summary>
    /// Well-known name, object path and interface of the watcher that tray hosts own; the Register
    /// call and the owner-change match both target these.
    /// </summary>
    private const string SniWatcherService = "org.kde.StatusNotifierWatcher";
    private const string SniWatcherPath = "/StatusNotifierWatcher";
    private const string SniWatcherIface = "org.kde.StatusNotifierWatcher";
    private const string SniItemIface = "org.kde.StatusNotifierItem";
    private const string SniItemPath = "/StatusNotifierItem";
    private const string MenuIface = "com.canonical.dbusmenu";
    private const string MenuPath = "/MenuBar";
    private const string PropsIface = "org.freedesktop.DBus.Properties";

    /// <summary>
    /// The bus daemon itself, queried with GetNameOwner and listened to for NameOwnerChanged.
    /// </summary>
    private const string DBusService = "org.freedesktop.DBus";
    private const string DBusPath = "/org/freedesktop/DBus";
    private const string DBusIface = "org.freedesktop.DBus";

    /// <summary>No bus traffic for this long counts as quiet for the drain.</summary>
    internal const int QuietWindowMs = 300;

    /// <summary>Hard cap on the drain.</summary>
    internal const int DrainCapMs = 1_000;

    /// <summary>
    /// Sleep step of the Dispose drain loop; with the 1 000 ms cap the loop sleeps at most about 40
    /// times.
    /// </summary>
    private const int DrainPollMs = 25;

    /// <summary>Debounce around the watcher's owner change: re-register only
    /// once the new owner has settled.</summary>
    internal const int ReRegisterDebounceMs = 400;

    /// <summary>
    /// These events are raised from inside bus method handlers, not from a caller's thread, so
    /// subscribers that touch UI should marshal to their own thread.
    /// </summary>
    public event EventHandler<TrayActivation>? ToggleRequested;
    public event EventHandler? NewStickiRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler? PurchaseRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? AutoStickiRequested;

    /// <summary>
    /// Fires once, on the first successful registration with the watcher.
    /// Not re-raised on re-registrations.
    /// </summary>
    public event EventHandler? Registered;

    /// <summary>
    /// Set only after ConnectAsync succeeds, so null means no tray; readers copy it to a local
    /// before use.
    /// </summary>
    private Tmds.DBus.Protocol.Connection? _connection;
    /// <summary>
    /// Subscription to the watcher's NameOwnerChanged match; disposed in Dispose before the
    /// connection.
    /// </summary>
    private IDisposable? _ownerWatch;
    /// <summary>
    /// Bus-assigned unique name of this connection, sent in RegisterStatusNotifierItem so the
    /// watcher looks for /StatusNotifierItem under it.
    /// </summary>
    private string _uniqueName = string.Empty;
    /// <summary>
    /// Generation counter: each owner change and Dispose increments it, and a delayed re-register
    /// runs only if the value it captured is still current.
    /// </summary>
    private int _registerEpoch;
    /// <summary>
    /// 0 until the first successful registration; Interlocked.Exchange to 1 lets Registered fire at
    /// most once even when registrations run close together.
    /// </summary>
    private int _registeredFired;
    /// <summary>
    /// Serialises RegisterWithWatcherAsync so the startup and debounced registrations never call
    /// the watcher at the same time.
    /// </summary>
    private readonly SemaphoreSlim _registerGate = new(1, 1);
    /// <summary>
    /// Environment.TickCount64 of the last bus activity: connect, successful registration, and
    /// handler entry and exit. The Dispose drain measures quiet time from it.
    /// </summary>
    private long _lastBusActivityTicks;
    /// <summary>
    /// Number of handler invocations currently inside ActivityTrackingHandler; the drain keeps
    /// polling while it is above zero, up to the cap.
    /// </summary>
    private int _inFlightHandlerCalls;

    /// <summary>
    /// Re-entrancy guard for <see cref="Dispose"/>'s drain: each
    /// <see cref="ActivityTrackingHandler"/> invocation increments this
    /// thread's depth so a dispose run from inside a tray dispatch doesn't
    /// sleep-spin waiting for its own frame to return.
    /// </summary>
    [ThreadStatic]
    private static int _handlerDepth;

    /// <summary>
    /// Set before disconnect so a late handler is refused at the source, and
    /// so a watcher bounce arriving during teardown cannot queue a second
    /// Register.
    /// </summary>
    private volatile bool _quitting;

    /// <summary>
    /// Lets a repeated Dispose call return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>Feeds the menu's Pro-vs-trial entry and its label. Defaults
    /// false.</summary>
    public Func<bool> IsProProvider { get; set; } = () => false;

    /// <summary>Feeds the Show/Hide label. Defaults false (→ "Open").</summary>
    public Func<bool> IsWindowVisibleProvider { get; set; } = () => false;

    /// <summary>
    /// Returns immediately. Connecting, setting up handlers and registering continue in StartAsync,
    /// whose failures are logged there, so the caller never sees them.
    /// </summary>
    public void Start()
    {
        // Fire-and-forget startup.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        // A failure at any step is logged as a warning and the tray stays absent; nothing is
        // rethrown to the fire-and-forget caller.
        try
        {
            // An empty or null session address means no session bus, so the tray is skipped and
            // the app runs window-first.
            var address = Tmds.DBus.Protocol.Address.Session;
            if (string.IsNullOrEmpty(address))
            {
                DiagnosticLogBuffer.Shared.Add("info", "tray", "No D-Bus session bus; tray unavailable — window-first (closing the window quits).", null);
                return;
            }
            var connection = new Tmds.DBus.Protocol.Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // Published only after ConnectAsync succeeds, so RegisterWithWatcherAsync and
            // EmitLayoutUpdated see either null or a connected instance.
            _connection = connection;
            _uniqueName = connection.UniqueName ?? string.Empty;
            // Counts the connect as bus activity, so a Dispose right after startup still waits out
            // a quiet window.
            Touch();

            // Any disconnection must be reported, not silent.
            _ = LogDisconnectAsync(connection);

            // Synchronous handlers: pure builders, zero awaits.
            var (iconW, iconH, iconArgb) = LoadIconArgb();
            // Both handlers are wrapped so each call is counted and time-stamped for the Dispose
            // drain. The icon is decoded once here and shared by every IconPixmap reply.
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new SniItemHandler(this, (iconW, iconH, iconArgb))));
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new DbusMenuHandler(this)));

            // NameOwnerChanged for the watcher; the body is (name, oldOwner,
            // newOwner) and only the new owner is passed on.
            _ownerWatch = await connection.AddMatchAsync(
                new Tmds.DBus.Protocol.MatchRule
                {
                    Type = Tmds.DBus.Protocol.MessageType.Signal,
                    Sender = DBusService,
                    Path = DBusPath,
                    Interface = DBusIface,
                    Member = "NameOwnerChanged",
                    Arg0 = SniWatcherService,
                },
                static (message, _) =>
                {
                    // Skips the well-known name and the old owner. The returned third string
                    // becomes newOwner in the callback below, and it is empty when the name was
                    // released.
                    var reader = message.GetBodyReader();
                    reader.ReadString();
                    reader.ReadString();
                    return reader.ReadString();
                },
                (exception, newOwner, _, _) =>
                {
                    // Error notifications, and any signal arriving after Dispose has begun, are
                    // ignored.
                    if (exception != null || _quitting)
                    {
                        return;
                    }

                    OnWatcherOwnerChanged(newOwner);
                },
                emitOnCapturedContext: false).ConfigureAwait(false);

            // The match is added before this lookup, so a watcher that appears right after the
            // check still triggers registration through the owner-change path.
            var owner = await GetWatcherOwnerAsync(connection).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(owner))
            {
                await RegisterWithWatcherAsync("startup").ConfigureAwait(false);
            }
            else
            {
                DiagnosticLogBuffer.Shared.Add("info", "tray", "No status-area host on the bus; window-first until one appears (closing the window quits).", null);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warning", "tray", "Tray setup failed; window-first (closing the window quits).", ex);
        }
    }

    /// <summary>
    /// The current owner of the watcher's well-known name, or null when none
    /// (or when the call fails).
    /// </summary>
    private static async Task<string?> GetWatcherOwnerAsync(Tmds.DBus.Protocol.Connection connection)
    {
        try
        {
            // GetNameOwner answers with an error when the name has no owner; the catch turns that
            // into null, the same as a failed call.
            return await connection.CallMethodAsync<string>(
                    CreateGetOwnerMessage(connection),
                    (message, _) => message.GetBodyReader().ReadString())
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The watcher's owner changed (empty = gone). Debounce, then
    /// re-arm our registration: our old registration is gone with the old
    /// watcher.</summary>
    private void OnWatcherOwnerChanged(string? newOwner)
    {
        // An empty owner means the watcher released its name. The epoch is not bumped here, so a
        // re-register scheduled for an earlier owner still runs after its delay.
        if (string.IsNullOrEmpty(newOwner))
        {
            DiagnosticLogBuffer.Shared.Add("info", "tray", "Status-area host left the bus; icon dormant until a new one appears.", null);
            return;
        }

        // Example: owners A then B announced 100 ms apart take epochs 5 and 6. After 400 ms the
        // first task sees 6 ≠ 5 and returns, so only the second one registers.
        var epoch = Interlocked.Increment(ref _registerEpoch);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReRegisterDebounceMs).ConfigureAwait(false);
                if (_quitting || Volatile.Read(ref _registerEpoch) != epoch)
                {
                    return; // a newer owner-change (or dispose) superseded this one
                }

                await RegisterWithWatcherAsync("watcher-appeared").ConfigureAwait(false);
            }
            catch
            {
                // best-effort re-arm
            }
        });
    }

    /// <summary>
    /// Register our item with the current watcher. One retry on failure.
    /// </summary>
    private async Task RegisterWithWatcherAsync(string reason)
    {
        // The local copy keeps both attempts on one connection instance.
        var connection = _connection;
        if (connection == null || _quitting)
        {
            return;
        }

        // Waiting after the early checks is covered by the loop: a queued caller re-checks
        // _quitting before each call to the watcher.
        await _registerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // At most two calls. A first failure while not quitting waits 750 ms and retries. A
            // first failure during teardown is logged, and the next pass's _quitting check
            // returns. A second failure is logged and ends the loop.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                if (_quitting)
                {
                    return;
                }

                try
                {
                    await connection.CallMethodAsync(CreateRegisterMessage(connection)).ConfigureAwait(false);
                    Touch();
                    DiagnosticLogBuffer.Shared.Add("info", "tray", $"StatusNotifierItem registered ({reason}).", null);
                    // Exchange returns the prior value, so only the first successful caller sees 0
                    // and raises Registered.
                    if (Interlocked.Exchange(ref _registeredFired, 1) == 0)
                    {
                        Registered?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
                catch (Exception) when (attempt == 1 && !_quitting)
                {
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Add("warning", "tray", $"Tray registration failed ({reason}); icon dormant until a watcher accepts us.", ex);
                }
            }
        }
        finally
        {
            _registerGate.Release();
        }
    }

    /// <summary>
    /// Uses TickCount64 milliseconds, the same clock the drain loop compares against;
    /// Volatile.Write pairs with the Volatile.Read in Dispose.
    /// </summary>
    private void Touch()
        => Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);

    /// <summary>
    /// Surface any disconnection as a diagnostic.
    /// </summary>
    private static async Task LogDisconnectAsync(Tmds.DBus.Protocol.Connection connection)
    {
        try
        {
            // Completes when the connection ends. A non-null reason is logged as a warning with
            // its first stack lines; a null one is logged as a plain close.
            var reason = await connection.DisconnectedAsync().ConfigureAwait(false);
            if (reason != null)
            {
                // Example: a 10-line stack trace becomes its first four trimmed frames joined by "
                // | ". A null StackTrace gives "<no stack>".
                var frames = reason.StackTrace?.Split('\n');
                var head = frames != null && frames.Length > 0
                    ? string.Join(" | ", frames.Take(4).Select(static f => f.Trim()))
                    : "<no stack>";
                DiagnosticLogBuffer.Shared.Add("warning", "tray", $"Tray D-Bus connection dropped: {reason.GetType().Name}: {reason.Message} @@ {head}", reason);
            }
            else
            {
                DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray D-Bus connection closed.", null);
            }
        }
        catch
        {
            // probe already gone
        }
    }

    /// <summary>
    /// Menu-item toggle: there are no pointer coordinates, so the default TrayActivation, with
    /// HasPoint false, is passed.
    /// </summary>
    internal void RaiseToggle() => RaiseToggle(default);

    /// <summary>
    /// Every Raise method drops its event once Dispose has set _quitting, so a late bus call cannot
    /// start UI work during shutdown.
    /// </summary>
    internal void RaiseToggle(TrayActivation at)
    {
        if (!_quitting)
        {
            this.ToggleRequested?.Invoke(this, at);
        }
    }

    internal void RaiseNewSticki()
    {
        if (!_quitting)
        {
            this.NewStickiRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseSettings()
    {
        if (!_quitting)
        {
            this.SettingsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseCheckForUpdates()
    {
        if (!_quitting)
        {
            this.CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reached only from menu item 6, and only when IsProSafe is false.
    /// </summary>
    internal void RaisePurchase()
    {
        if (!_quitting)
        {
            this.PurchaseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseQuit()
    {
        if (!_quitting)
        {
            this.QuitRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseAutoSticki()
    {
        if (!_quitting)
        {
            this.AutoStickiRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A provider exception is swallowed and read as false, so the menu shows the trial entry
    /// instead of failing its reply.
    /// </summary>
    internal bool IsProSafe()
    {
        try
        {
            return IsProProvider();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A throwing provider reads as not visible, which gives the Open label.
    /// </summary>
    internal bool IsWindowVisibleSafe()
    {
        try
        {
            return IsWindowVisibleProvider();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tray pixmap as SNI ARGB32: the embedded 256² PNG decoded with
    /// SkiaSharp.
    /// </summary>
    private static (int Width, int Height, byte[] Argb) LoadIconArgb()
    {
        // A decode exception is logged and falls through to the one-pixel fallback; a missing
        // resource or a null bitmap falls through without a log.
        try
        {
            // The manifest resource name must match exactly; null means no such resource is
            // embedded.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Stickily.Assets.stickily-icon-256.png");
            if (stream != null)
            {
                // Decode is handed a byte array, so the whole resource stream is copied into
                // memory first.
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                using var bitmap = SkiaSharp.SKBitmap.Decode(ms.ToArray());
                if (bitmap != null)
                {
                    var w = bitmap.Width;
                    var h = bitmap.Height;
                    // Four bytes per pixel in row-major order; for 256×256 that is 262 144 bytes.
                    var argb = new byte[w * h * 4];
                    var p = 0;
                    for (var y = 0; y < h; y++)
                    {
                        for (var x = 0; x < w; x++)
                        {
                            // Each pixel is written as Alpha, Red, Green, Blue, the ARGB32 byte
                            // order that the IconPixmap property carries.
                            var c = bitmap.GetPixel(x, y);
                            argb[p++] = c.Alpha;
                            argb[p++] = c.Red;
                            argb[p++] = c.Green;
                            argb[p++] = c.Blue;
                        }
                    }

                    return (w, h, argb);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warning", "tray", "Tray icon decode failed; using generic icon.", ex);
        }

        // A single transparent pixel as fallback.
        return (1, 1, new byte[4]);
    }

    /// <summary>
    /// Menu layout revision. It starts at 1, is incremented on each AboutToShow through
    /// EmitLayoutUpdated, and is reported by GetLayout.
    /// </summary>
    private int _menuRevision = 1;

    /// <summary>
    /// Hosts built on libdbusmenu keep the layout they fetched and ignore AboutToShow's answer, so
    /// a menu about to open announces a new revision and the host fetches the current labels.
    /// </summary>
    private void EmitLayoutUpdated()
    {
        var connection = _connection;
        if (connection == null || _quitting)
        {
            return;
        }

        // The LayoutUpdated signal has the signature (u revision, i parent). Parent 0 is the root,
        // which tells the host the whole menu changed.
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(null, MenuPath, MenuIface, "LayoutUpdated", "ui");
        // The increment happens before the send, so the host's next GetLayout reads the same new
        // revision; after three menu openings the revision is 4.
        writer.WriteUInt32((uint)Interlocked.Increment(ref _menuRevision));
        writer.WriteInt32(0);
        // TrySendMessage sends without awaiting, which fits the synchronous handler that calls
        // this; its bool result is ignored.
        connection.TrySendMessage(writer.CreateMessage());
    }

    private static Tmds.DBus.Protocol.MessageBuffer CreateGetOwnerMessage(Tmds.DBus.Protocol.Connection connection)
    {
        // The body is the single string naming the watcher, matching signature s.
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: DBusService,
            path: DBusPath,
            @interface: DBusIface,
            member: "GetNameOwner",
            signature: "s");
        writer.WriteString(SniWatcherService);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Builds the watcher call that names this connection as the item's service.
    /// </summary>
    private Tmds.DBus.Protocol.MessageBuffer CreateRegisterMessage(Tmds.DBus.Protocol.Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: SniWatcherService,
            path: SniWatcherPath,
            @interface: SniWatcherIface,
            member: "RegisterStatusNotifierItem",
            signature: "s");
        writer.WriteString(_uniqueName);
        return writer.CreateMessage();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Set before any waiting, so the Raise methods, the owner-change callback and queued
        // registrations all stop while the drain runs.
        _quitting = true;
        // Invalidate any scheduled watcher re-arm first.
        Interlocked.Increment(ref _registerEpoch);

        // No sleep-spin while a handler is on our frame; otherwise wait for
        // the bus to go quiet, up to the cap.
        try
        {
            // _handlerDepth is per thread. When Dispose runs from a tray event on a handler
            // thread, depth is at least 1 and the drain is skipped, because that handler's own
            // in-flight count could not reach zero while it waits.
            if (_connection != null && _handlerDepth == 0)
            {
                var deadline = Environment.TickCount64 + DrainCapMs;
                while (Environment.TickCount64 - deadline < 0)
                {
                    // Example: last activity at t=1000 and Dispose at t=1100 with no handler
                    // running; the loop polls every 25 ms and breaks at about t=1300. Under
                    // constant traffic it stops at the 1 000 ms deadline.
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
            // best effort: shutdown proceeds
        }

        try
        {
            // The match is dropped first, so no NameOwnerChanged callbacks fire while the
            // connection closes.
            _ownerWatch?.Dispose();
        }
        catch
        {
            // already gone
        }

        try
        {
            // Ending the connection also completes the DisconnectedAsync wait in
            // LogDisconnectAsync, which then writes its log entry.
            _connection?.Dispose();
        }
        catch
        {
            // already gone
        }

        // Clears these subscriber references after the connection is gone.
        ToggleRequested = null;
        NewStickiRequested = null;
        SettingsRequested = null;
        QuitRequested = null;
        Registered = null;
    }

    /// <summary>
    /// Screen point passed with a toggle; HasPoint tells a real click at (0,0) apart from a call
    /// without coordinates.
    /// </summary>
    public readonly record struct TrayActivation(int X, int Y, bool HasPoint)
    {
        public static readonly TrayActivation None = new(0, 0, false);
    }

    /// <summary>
    /// Wraps every tray handler: marks the pass (<see cref="_handlerDepth"/>)
    /// so <see cref="Dispose"/> never sleep-spins on a handler frame, counts
    /// in-flight handlers so the drain waits for them, and touches the
    /// activity clock per invocation.
    /// </summary>
    private sealed class ActivityTrackingHandler(TrayController owner, Tmds.DBus.Protocol.IMethodHandler inner) : Tmds.DBus.Protocol.IMethodHandler
    {
        /// <summary>
        /// Path, synchronous mode and replies all come from the wrapped handler; the wrapper adds
        /// only the bookkeeping.
        /// </summary>
        public string Path => inner.Path;

        public bool RunMethodHandlerSynchronously(Tmds.DBus.Protocol.Message message)
            => inner.RunMethodHandlerSynchronously(message);

        public async ValueTask HandleMethodAsync(Tmds.DBus.Protocol.MethodContext context)
        {
            // Incremented before the await and decremented in finally, so an exception from the
            // inner handler still restores both counts. The inner handlers complete synchronously,
            // so the decrement runs on the same thread as the increment.
            _handlerDepth++;
            Interlocked.Increment(ref owner._inFlightHandlerCalls);
            owner.Touch();
            try
            {
                await inner.HandleMethodAsync(context).ConfigureAwait(false);
            }
            finally
            {
                // A second touch on exit restarts the quiet window from the end of the call, so
                // time spent inside a long handler never counts as quiet.
                owner.Touch();
                Interlocked.Decrement(ref owner._inFlightHandlerCalls);
                _handlerDepth--;
            }
        }
    }

    /// <summary>
    /// Serves the item object: fixed property values plus the decoded icon, with Activate and
    /// SecondaryActivate mapped to a toggle.
    /// </summary>
    private sealed class SniItemHandler(TrayController owner, (int Width, int Height, byte[] Argb) icon) : Tmds.DBus.Protocol.IMethodHandler
    {
        /// <summary>
        /// Introspection answer returned for any Introspect call that reaches this path.
        /// </summary>
        private static readonly ReadOnlyMemory<byte> SniIntrospectXmlBytes =
            "<interface name=\"org.kde.StatusNotifierItem\"><method name=\"Activate\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/></method><method name=\"SecondaryActivate\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/></method><property name=\"Category\" type=\"s\" access=\"read\"/><property name=\"Id\" type=\"s\" access=\"read\"/><property name=\"Title\" type=\"s\" access=\"read\"/><property name=\"Status\" type=\"s\" access=\"read\"/><property name=\"IconPixmap\" type=\"a(iiay)\" access=\"read\"/><property name=\"Menu\" type=\"o\" access=\"read\"/></interface>"u8.ToArray();

        public string Path => SniItemPath;

        /// <summary>
        /// True for every message, so replies are built on the dispatching thread without awaits.
        /// </summary>
        public bool RunMethodHandlerSynchronously(Tmds.DBus.Protocol.Message message) => true;

        /// <summary>
        /// Whole-body catch: every path replies, since a method call always
        /// expects an answer.
        /// </summary>
        public ValueTask HandleMethodAsync(Tmds.DBus.Protocol.MethodContext context)
        {
            try
            {
                return HandleMethodCore(context);
            }
            catch (Exception ex)
            {
                // Logs the member name, the exception and its first stack frame, then replies with
                // a generic D-Bus error.
                DiagnosticLogBuffer.Shared.Add("warning", "tray", $"SNI item handler failed ({context.Request.MemberAsString}): {ex.GetType().Name}: {ex.Message} @ {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}", ex);
                try
                {
                    context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error");
                }
                catch
                {
                    // reply itself failed — nothing left to do
                }

                return ValueTask.CompletedTask;
            }
        }

        private ValueTask HandleMethodCore(Tmds.DBus.Protocol.MethodContext context)
        {
            var request = context.Request;
            var iface = request.InterfaceAsString;
            var member = request.MemberAsString;

            // The Properties.Get body is (interface, property); the interface is read only to
            // reach the property name.
            if (iface == PropsIface && member == "Get")
            {
                // read iface then name
                var reader = request.GetBodyReader();
                var _ = reader.ReadString(); // interface (ignored: all props are ours)
                var prop = reader.ReadString();
                // Unknown names fall to the default branch of WritePropertyVariant and get an
                // empty string, not an error.
                ReplyProperty(context, prop);
                return ValueTask.CompletedTask;
            }

            if (iface == PropsIface && member == "GetAll")
            {
                // The interface argument of GetAll is not read; the same eight properties come
                // back for any interface.
                ReplyAllProperties(context);
                return ValueTask.CompletedTask;
            }

            if (iface == SniItemIface)
            {
                // Activate/SecondaryActivate carry screen coordinates.
                if (member is "Activate" or "SecondaryActivate")
                {
                    // Starts as None, so a call whose body lacks the two ints still toggles, just
                    // without a point.
                    var at = TrayActivation.None;
                    try
                    {
                        var reader = context.Request.GetBodyReader();
                        var tx = reader.ReadInt32();
                        var ty = reader.ReadInt32();
                        at = new(tx, ty, HasPoint: true);
                    }
                    catch
                    {
                        // coordinates absent — no point
                    }

                    // Primary and secondary activation both toggle.
                    owner.RaiseToggle(at);
                    // Empty signature, because these methods return nothing; Reply also skips
                    // calls flagged no-reply-expected.
                    Reply(context, string.Empty);
                    return ValueTask.CompletedTask;
                }

                // Scroll is acknowledged with no action.
                if (member == "Scroll")
                {
                    Reply(context, string.Empty);
                    return ValueTask.CompletedTask;
                }
            }

            // Checked for any interface, so Introspectable calls on this path receive the item
            // XML.
            if (member == "Introspect")
            {
                context.ReplyIntrospectXml([SniIntrospectXmlBytes]);
                return ValueTask.CompletedTask;
            }

            // Anything else, including Properties.Set, gets UnknownMethod naming interface.member.
            context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", iface + "." + member);
            return ValueTask.CompletedTask;
        }

        private void ReplyProperty(Tmds.DBus.Protocol.MethodContext context, string prop)
        {
            // The writer is disposed in finally instead of by a using declaration, because a using
            // variable cannot be passed by ref to WritePropertyVariant.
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

        private void ReplyAllProperties(Tmds.DBus.Protocol.MethodContext context)
        {
            var writer = context.CreateReplyWriter("a{sv}");
            try
            {
                var dict = writer.WriteDictionaryStart();
                // Eight entries in this fixed order; each value comes from the same
                // WritePropertyVariant that Get uses, so the two methods report identical values.
                foreach (var prop in new[] { "Category", "Id", "Title", "Status", "IconName", "IconPixmap", "Menu", "ItemIsMenu" })
                {
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString(prop);
                    WritePropertyVariant(ref writer, prop);
                }

                writer.WriteDictionaryEnd(dict);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void WritePropertyVariant(ref Tmds.DBus.Protocol.MessageWriter w, string prop)
        {
            switch (prop)
            {
                case "Category":
                    // The values are constants. IconName is empty, which leaves IconPixmap as the
                    // only icon source offered.
                    w.WriteVariantString("ApplicationStatus");
                    return;
                case "Id":
                    w.WriteVariantString("dev.example.stickily");
                    return;
                case "Title":
                    w.WriteVariantString("Sticki.ly");
                    return;
                case "Status":
                    w.WriteVariantString("Active");
                    return;
                case "IconName":
                    w.WriteVariantString(string.Empty);
                    return;
                case "Menu":
                    // Points hosts at the dbusmenu object served by DbusMenuHandler.
                    w.WriteVariantObjectPath(MenuPath);
                    return;
                case "ItemIsMenu":
                    // False: a primary click arrives as Activate and toggles, and the menu is left
                    // to secondary clicks.
                    w.WriteVariantBool(false);
                    return;
                case "IconPixmap":
                    WriteIconPixmapVariant(ref w);
                    return;
                default:
                    // Any unrecognised property name gets an empty string.
                    w.WriteVariantString(string.Empty);
                    return;
            }
        }

        private void WriteIconPixmapVariant(ref Tmds.DBus.Protocol.MessageWriter w)
        {
            // The decoded icon packed into SNI's a(iiay) ARGB32.
            w.WriteSignature("a(iiay)");
            // A single struct in the array, so only one icon size is offered.
            var arr = w.WriteArrayStart(Tmds.DBus.Protocol.DBusType.Struct); // a(...)
            w.WriteStructureStart();                                         // (iiay)
            w.WriteInt32(icon.Width);
            w.WriteInt32(icon.Height);
            // The ARGB bytes from LoadIconArgb, width × height × 4 long (4 bytes for the 1×1
            // fallback).
            w.WriteArray(icon.Argb); // ay
            w.WriteArrayEnd(arr);
        }

        /// <summary>
        /// Skips the reply for calls flagged no-reply-expected; otherwise sends a reply with the
        /// given signature and an empty body.
        /// </summary>
        private static void Reply(Tmds.DBus.Protocol.MethodContext context, string signature)
        {
            if (context.NoReplyExpected)
            {
                return;
            }

            using var writer = context.CreateReplyWriter(signature);
            context.Reply(writer.CreateMessage());
        }
    }

    /// <summary>
    /// Serves the dbusmenu object: a flat root with seven items, whose labels and enabled flags are
    /// rebuilt on every request. Clicks become the owner's Raise calls by item id.
    /// </summary>
    private sealed class DbusMenuHandler(TrayController owner) : Tmds.DBus.Protocol.IMethodHandler
    {
        private static readonly ReadOnlyMemory<byte> MenuIntrospectXmlBytes =
            "<interface name=\"com.canonical.dbusmenu\"><method name=\"GetLayout\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/><arg type=\"as\" direction=\"in\"/><arg type=\"u\" direction=\"out\"/><arg type=\"(ia{sv}av)\" direction=\"out\"/></method><method name=\"Event\"><arg type=\"i\" direction=\"in\"/><arg type=\"s\" direction=\"in\"/><arg type=\"v\" direction=\"in\"/><arg type=\"u\" direction=\"in\"/></method><method name=\"GetGroupProperties\"><arg type=\"ai\" direction=\"in\"/><arg type=\"as\" direction=\"in\"/><arg type=\"a(ia{sv})\" direction=\"out\"/></method><method name=\"GetProperty\"><arg type=\"i\" direction=\"in\"/><arg type=\"s\" direction=\"in\"/><arg type=\"v\" direction=\"out\"/></method><method name=\"AboutToShow\"><arg type=\"i\" direction=\"in\"/><arg type=\"b\" direction=\"out\"/></method></interface>"u8.ToArray();

        public string Path => MenuPath;

        public bool RunMethodHandlerSynchronously(Tmds.DBus.Protocol.Message message) => true;

        public ValueTask HandleMethodAsync(Tmds.DBus.Protocol.MethodContext context)
        {
            var member = context.Request.MemberAsString;

            switch (member)
            {
                case "GetLayout":
                    ReplyLayout(context);
                    break;
                case "Event":
                case "EventGroup":
                    HandleEvent(context);
                    break;
                // Answers true first, then emits LayoutUpdated so hosts that cache the layout
                // fetch it again.
                case "AboutToShow":
                    ReplyAboutToShow(context);
                    owner.EmitLayoutUpdated();
                    break;
                case "GetGroupProperties":
                    ReplyGroupProperties(context);
                    break;
                case "GetProperty":
                    ReplyItemProperty(context);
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

        private void ReplyLayout(Tmds.DBus.Protocol.MethodContext context)
        {
            // ("u(ia{sv}av)")
            var writer = context.CreateReplyWriter("u(ia{sv}av)");
            try
            {
                // The layout is rebuilt from the providers on every call; the revision is the one
                // last announced by LayoutUpdated.
                writer.WriteUInt32((uint)Volatile.Read(ref owner._menuRevision));      // revision
                // The root is id 0 with children-display=submenu; each child is wrapped in a
                // variant, as the av signature requires.
                writer.WriteStructureStart(); // root (i a{sv} av)
                writer.WriteInt32(0);       // root id
                WriteRootProps(ref writer);

                // GetLayout's parentId, depth and property-name arguments are not read; the whole
                // tree is returned on every call.
                var children = writer.WriteArrayStart(Tmds.DBus.Protocol.DBusType.Variant);
                foreach (var entry in BuildEntries())
                {
                    // Each variant element needs its own signature written before the struct.
                    writer.WriteSignature("(ia{sv}av)");
                    writer.WriteStructureStart(); // child item
                    writer.WriteInt32(entry.Id);
                    WriteEntryProps(ref writer, entry);
                    // Each item gets an empty child array, so the menu is one level deep.
                    var empty = writer.WriteArrayStart(Tmds.DBus.Protocol.DBusType.Variant);
                    writer.WriteArrayEnd(empty);
                }

                writer.WriteArrayEnd(children);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void ReplyGroupProperties(Tmds.DBus.Protocol.MethodContext context)
        {
            var writer = context.CreateReplyWriter("a(ia{sv})");
            try
            {
                var arr = writer.WriteArrayStart(Tmds.DBus.Protocol.DBusType.Struct); // a(ia{sv})
                // Returns every entry, whatever ids and property names were requested.
                foreach (var entry in this.BuildEntries())
                {
                    writer.WriteStructureStart();
                    writer.WriteInt32(entry.Id);
                    WriteEntryProps(ref writer, entry);
                }

                writer.WriteArrayEnd(arr);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void ReplyItemProperty(Tmds.DBus.Protocol.MethodContext context)
        {
            // Defaults -1 and empty: a malformed body matches no entry and falls to the default
            // branches below.
            var id = -1;
            var name = string.Empty;
            try
            {
                var reader = context.Request.GetBodyReader();
                id = reader.ReadInt32();
                name = reader.ReadString();
            }
            catch
            {
                // tolerate
            }

            // Example: id 6 with name "label" returns "Active" when Pro and the trial label
            // otherwise. An unknown id gives an empty label and enabled true.
            MenuEntry? entry = null;
            var entries = this.BuildEntries();
            for (var i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                if (e.Id == id)
                {
                    entry = e;
                    break;
                }
            }

            var writer = context.CreateReplyWriter("v");
            try
            {
                switch (name)
                {
                    case "label":
                        writer.WriteVariantString(entry?.Label ?? string.Empty);
                        break;
                    case "enabled":
                        writer.WriteVariantBool(entry?.Enabled ?? true);
                        break;
                    case "visible":
                        writer.WriteVariantBool(true);
                        break;
                    case "type":
                        writer.WriteVariantString("standard");
                        break;
                    default:
                        writer.WriteVariantString(string.Empty);
                        break;
                }

                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void HandleEvent(Tmds.DBus.Protocol.MethodContext context)
        {
            try
            {
                var reader = context.Request.GetBodyReader();
                var id = reader.ReadInt32();
                var type = reader.ReadString();
                // Only clicked events act; other event types are acknowledged with no effect.
                if (type == "clicked")
                {
                    // Ids match those in BuildEntries; an unknown id does nothing.
                    switch (id)
                    {
                        case 1:
                            owner.RaiseToggle();
                            break;
                        case 2:
                            owner.RaiseNewSticki();
                            break;
                        case 3:
                            owner.RaiseAutoSticki();
                            break;
                        case 4:
                            owner.RaiseSettings();
                            break;
                        case 5:
                            owner.RaiseCheckForUpdates();
                            break;
                        case 6:
                            // Item 6 is disabled when Pro, and Pro is checked again here in case a
                            // host sends a click anyway.
                            if (!owner.IsProSafe())
                            {
                                owner.RaisePurchase();
                            }
                            break;
                        case 7:
                            owner.RaiseQuit();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warning", "tray", "Menu event parse failed.", ex);
            }

            // Replies after parsing, even when the parse failed, because a method call expects an
            // answer.
            ReplyEmpty(context, "Event");
        }

        private static void ReplyAboutToShow(Tmds.DBus.Protocol.MethodContext context)
        {
            // True tells the host the menu should be refreshed before it is shown.
            using var writer = context.CreateReplyWriter("b");
            writer.WriteBool(true);
            context.Reply(writer.CreateMessage());
        }

        private static void ReplyEmpty(Tmds.DBus.Protocol.MethodContext context, string member)
        {
            if (context.NoReplyExpected)
            {
                return;
            }

            // An empty signature gives a reply with no body.
            using var writer = context.CreateReplyWriter(string.Empty);
            context.Reply(writer.CreateMessage());
        }

        /// <summary>
        /// Root item properties.
        /// </summary>
        private static void WriteRootProps(ref Tmds.DBus.Protocol.MessageWriter w)
        {
            var props = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart();
            w.WriteString("children-display");
            w.WriteVariantString("submenu");
            w.WriteDictionaryEnd(props);
        }

        /// <summary>
        /// The providers are called on every build, so labels follow window visibility and Pro
        /// state at the moment of the request.
        /// </summary>
        private MenuEntry[] BuildEntries()
        {
            var isPro = owner.IsProSafe();
            var list = new List<MenuEntry>
            {
                new(Id: 1, Label: owner.IsWindowVisibleSafe() ? "Hide Sticki.ly" : "Open Sticki.ly"),
                new(Id: 2, Label: "New Sticki"),
                new(Id: 3, Label: "Auto Sticki…"),
                new(Id: 4, Label: "Settings…"),
                new(Id: 5, Label: "Check for Updates…"),
                isPro
                    ? new MenuEntry(Id: 6, Label: "Active", Enabled: false)
                    : new MenuEntry(Id: 6, Label: "Start free trial"),
                new(Id: 7, Label: "Quit"),
            };

            return [.. list];
        }

        private static void WriteEntryProps(ref Tmds.DBus.Protocol.MessageWriter w, MenuEntry entry)
        {
            // Every item carries label, enabled and visible=true; other dbusmenu properties are
            // left to the host's defaults.
            var props = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart();
            w.WriteString("label");
            w.WriteVariantString(entry.Label);
            w.WriteDictionaryEntryStart();
            w.WriteString("enabled");
            w.WriteVariantBool(entry.Enabled);
            w.WriteDictionaryEntryStart();
            w.WriteString("visible");
            w.WriteVariantBool(true);
            w.WriteDictionaryEnd(props);
        }

        /// <summary>
        /// Enabled defaults to true; only the Pro entry sets it to false.
        /// </summary>
        private readonly record struct MenuEntry(int Id, string Label, bool Enabled = true);
    }
}
