using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorlaTo.Utilities;
using Tmds.DBus.Protocol;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// The freedesktop GlobalShortcuts portal, spoken over our own session bus connection —
/// the <c>org.freedesktop.portal.GlobalShortcuts</c> API.
///
/// <para><b>Portals are asynchronous by construction.</b> Desktop portal backends answer method
/// calls immediately with a small object path on <c>org.freedesktop.portal.Request</c>, then send
/// the real <c>Response</c> signal later whether the user approved, declined, or idled through a
/// dialog. That is why <see cref="BindAsync(HotkeyCombo,string,TimeSpan,CancellationToken)"/>
/// takes a timeout.</para>
/// </summary>
internal sealed class PortalGlobalShortcut : IDisposable
{
    /// <summary>
    /// This app's single portal shortcut. Deliberately not a key: ids are stable and keys stay
    /// user-modifiable in the desktop's own settings. OCR is one action, one id.
    /// </summary>
    internal const string ShortcutId = "copy-text";
    internal const string ShortcutDescription = "Copy Text from Screen";

    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalPath = "/org/freedesktop/portal/desktop";
    private const string ShortcutsInterface = "org.freedesktop.portal.GlobalShortcuts";
    private const string RequestInterface = "org.freedesktop.portal.Request";
    private const string SessionInterface = "org.freedesktop.portal.Session";
    private const string RegistryInterface = "org.freedesktop.host.portal.Registry";
    private const string PropertiesInterface = "org.freedesktop.DBus.Properties";
    private const string BusService = "org.freedesktop.DBus";
    private const string BusPath = "/org/freedesktop/DBus";

    /// <summary>Portal response codes: 0 is success; 1 is the user declining at the dialog.</summary>
    private const uint ResponseSuccess = 0;
    private const uint ResponseCancelled = 1;

    /// <summary>
    /// How long a method call to the portal itself may take to be answered. These calls return a
    /// path immediately; this is a wedged-backend limit, not a dialog timeout.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Fired (off the binder's thread) when the portal reports our shortcut pressed.</summary>
    public event Action<string>? Activated;

    /// <summary>
    /// The desktop changed how a shortcut is triggered.
    /// Second argument is the rendered accelerator, or null if it was cleared.
    /// </summary>
    public event Action<string, string?>? TriggerChanged;

    private readonly Connection _connection;
    private HashSet<string> _ids = new(StringComparer.Ordinal);
    private readonly List<IDisposable> _watches = [];
    private volatile string? _sessionHandle;
    private int _disposed;

    /// <summary>
    /// Fired at most once when a bound session is lost outside our own <see cref="Dispose"/> —
    /// the portal restarted or our connection closed. A lost session delivers no further
    /// Activated signals.
    /// </summary>
    public event Action? Lost;

    private int _lostRaised;

    private PortalGlobalShortcut(Connection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Binds the single OCR shortcut. Returned when the portal offers it; the caller calls
    /// <see cref="Dispose"/>.
    ///
    /// Blocks on desktop UI: a consent dialog and, on some desktops, a key recorder. Keep it off
    /// the GTK main thread; the <c>approvalTimeout</c> bounds an unanswered dialog.
    /// </summary>
    public static async Task<(PortalBindResult Result, PortalGlobalShortcut? Shortcut)> BindAsync(
        HotkeyCombo combo, string appId, TimeSpan approvalTimeout, CancellationToken cancellationToken)
    {
        var (result, perId, shortcut) = await BindAsync(
            [new PortalShortcutRequest(ShortcutId, ShortcutDescription, combo)],
            appId, approvalTimeout, cancellationToken).ConfigureAwait(false);
        // With one id the per-id result is reported when present; the batch result is used only
        // when the batch failed before any id was mapped.
        return (perId.TryGetValue(ShortcutId, out var single) ? single : result, shortcut);
    }

    /// <summary>
    /// Binds several actions on one session. One connection, one portal session; <c>BindShortcuts</c>
    /// itself can carry any number of <c>(id, description, preferred_trigger)</c> entries.
    ///
    /// <para>Partial outcomes are expected, so the returned dictionary is <b>per-id</b>: some ids
    /// may be <c>Bound</c> on the same shared <see cref="PortalGlobalShortcut"/> while others are
    /// declined or failed.</para>
    /// </summary>
    public static async Task<(
        PortalBindResult Result,
        IReadOnlyDictionary<string, PortalBindResult> PerId,
        PortalGlobalShortcut? Shortcut)> BindAsync(
        IReadOnlyList<PortalShortcutRequest> shortcuts,
        string appId, TimeSpan approvalTimeout, CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, PortalBindResult> none = new Dictionary<string, PortalBindResult>();

        string? address = Address.Session;
        if (string.IsNullOrEmpty(address))
        {
            return (new PortalBindResult(PortalBindOutcome.NotOffered, null, "no session bus"), none, null);
        }

        Connection? connection;
        try { connection = await ConnectAsync(address).ConfigureAwait(false); }
        catch (Exception ex) { return (new PortalBindResult(PortalBindOutcome.NotOffered, null, "session bus: " + ex.GetType().Name), none, null); }

        // If registering the app id fails, the connection is replaced with a fresh one, so the
        // portal sees a connection that made no failed Register call.
        bool registered = await TryRegisterAppIdAsync(connection, appId).ConfigureAwait(false);
        if (!registered)
        {
            // The first connection is disposed before reconnecting; a failure on the second
            // connect returns NotOffered with no connection left open.
            connection.Dispose();
            try { connection = await ConnectAsync(address).ConfigureAwait(false); }
            catch (Exception ex) { return (new PortalBindResult(PortalBindOutcome.NotOffered, null, "session bus: " + ex.GetType().Name), none, null); }
        }

        var shortcut = new PortalGlobalShortcut(connection);
        try
        {
            var (result, per) = await shortcut.BindCoreAsync(shortcuts, approvalTimeout, cancellationToken)
                .ConfigureAwait(false);
            // The session is kept as long as at least one id ended up bound.
            bool bound = per.Values.Any(r => r.Outcome is PortalBindOutcome.Bound
                or PortalBindOutcome.BoundWithoutKeys);
            if (bound)
            {
                return (result, per, shortcut);
            }
            shortcut.Dispose();
            return (result, per, null);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation while waiting for a dialog,
            // disposes the shortcut, which closes any session already created.
            shortcut.Dispose();
            string name = ex is TimeoutException ? "no answer from the desktop"
                        : ex is DBusException dbe ? dbe.ErrorName
                        : ex is OperationCanceledException ? "cancelled"
                        : ex.GetType().Name;
            return (new PortalBindResult(PortalBindOutcome.Failed, null, name), none, null);
        }
    }

    private static async Task<Connection> ConnectAsync(string address)
    {
        var connection = new Connection(address);
        try
        {
            await connection.ConnectAsync().ConfigureAwait(false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Registers our app id with the host portal registry. Returns false when the call fails.
    /// </summary>
    private static async Task<bool> TryRegisterAppIdAsync(Connection connection, string appId)
    {
        try
        {
            // The writer is a ref struct, so it is finished in its own block before the await (CS4007).
            MessageBuffer call;
            {
            using var message = connection.GetMessageWriter();
            message.WriteMethodCallHeader(PortalService, PortalPath, RegistryInterface, "Register", "sa{sv}");
            message.WriteString(appId);
            var options = message.WriteDictionaryStart();
            message.WriteDictionaryEnd(options);
            call = message.CreateMessage();
            }
            await connection.CallMethodAsync(call).WaitAsync(CallTimeout).ConfigureAwait(false);
            Log.Info("Shortcuts: app id registered with the desktop portal.", "hotkey");
            return true;
        }
        catch (Exception ex)
        {
            Log.Info("Shortcuts: app id not registered ("
                     + (ex is DBusException dbe ? dbe.ErrorName : ex.GetType().Name) + ").", "hotkey");
            return false;
        }
    }

    /// <summary>
    /// Per-id results. Batch-level failures (no interface, a refused session, no session handle)
    /// collapse every id to the same result.
    /// </summary>
    private async Task<(PortalBindResult Result, IReadOnlyDictionary<string, PortalBindResult> PerId)> BindCoreAsync(
        IReadOnlyList<PortalShortcutRequest> requested, TimeSpan approvalTimeout, CancellationToken cancellationToken)
    {
        var perId = new Dictionary<string, PortalBindResult>(StringComparer.Ordinal);
        PortalBindResult Fail(PortalBindResult result)
        {
            foreach (var entry in requested) perId[entry.Id] = result;
            return result;
        }
        // Set before signals are watched, so Activated and ShortcutsChanged handlers only ever
        // filter against the requested ids.
        _ids = requested.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        uint? version = await GetInterfaceVersionAsync().ConfigureAwait(false);
        if (version is null)
        {
            return (Fail(new PortalBindResult(PortalBindOutcome.NotOffered, null, "no global shortcuts interface")), perId);
        }

        // Signals are watched before the session exists; their handlers drop everything until the
        // session handle is set.
        await WatchSignalsAsync().ConfigureAwait(false);

        string createToken = NewToken();
        string sessionToken = NewToken();
        var (created, createResults) = await RequestAsync(createToken, () =>
        {
            using var message = _connection.GetMessageWriter();
            message.WriteMethodCallHeader(PortalService, PortalPath, ShortcutsInterface, "CreateSession",
                "a{sv}");
            var options = message.WriteDictionaryStart();
            message.WriteDictionaryEntryStart();
            message.WriteString("handle_token");
            message.WriteVariantString(createToken);
            message.WriteDictionaryEntryStart();
            message.WriteString("session_handle_token");
            message.WriteVariantString(sessionToken);
            message.WriteDictionaryEnd(options);
            return message.CreateMessage();
        }, CallTimeout, cancellationToken).ConfigureAwait(false);

        // Any non-zero code, including 1 for a declined dialog, is reported as a failed session
        // here, not as Declined.
        if (created != ResponseSuccess)
        {
            return (Fail(new PortalBindResult(PortalBindOutcome.Failed, null, "session refused (" + created + ")")), perId);
        }

        string? session = ReadPath(createResults, "session_handle");
        if (string.IsNullOrEmpty(session))
        {
            return (Fail(new PortalBindResult(PortalBindOutcome.Failed, null, "no session handle")), perId);
        }
        // From here on the session is closed by Dispose, and RaiseLost may report its loss.
        _sessionHandle = session;

        string bindToken = NewToken();
        // This call waits on a consent dialog, so its answer is bounded by the approval timeout,
        // not CallTimeout.
        var (bound, results) = await RequestAsync(bindToken, () =>
        {
            using var message = _connection.GetMessageWriter();
            message.WriteMethodCallHeader(PortalService, PortalPath, ShortcutsInterface, "BindShortcuts",
                "oa(sa{sv})sa{sv}");
            message.WriteObjectPath(session);
            var shortcuts = message.WriteArrayStart(DBusType.Struct);
            foreach (var entry in requested)
            {
                // preferred_trigger carries the user's current key.
                message.WriteStructureStart();
                message.WriteString(entry.Id);
                var fields = message.WriteDictionaryStart();
                message.WriteDictionaryEntryStart();
                message.WriteString("description");
                message.WriteVariantString(entry.Description);
                message.WriteDictionaryEntryStart();
                message.WriteString("preferred_trigger");
                message.WriteVariantString(entry.Combo.PortalTrigger);
                message.WriteDictionaryEnd(fields);
            }
            message.WriteArrayEnd(shortcuts);
            // Parent window: empty.
            message.WriteString(string.Empty);
            var options = message.WriteDictionaryStart();
            message.WriteDictionaryEntryStart();
            message.WriteString("handle_token");
            message.WriteVariantString(bindToken);
            message.WriteDictionaryEnd(options);
            return message.CreateMessage();
        }, approvalTimeout, cancellationToken).ConfigureAwait(false);

        // Response code 0 is "success" in the portal, not evidence that every id was returned.
        // Map each requested id from that same response's `shortcuts` list.
        bool hasShortcuts = results.TryGetValue("shortcuts", out var returnedValue);
        foreach (var entry in requested)
        {
            string? trigger = null;
            // If the response carries no shortcuts list, every id counts as not returned and maps
            // to Declined when the response code is 0.
            bool returned = hasShortcuts && TryFindShortcut(returnedValue!, entry.Id, out trigger);
            perId[entry.Id] = Interpret(bound, returned, trigger);
        }

        // The batch result is Bound whenever the code is 0, even if some ids were declined;
        // callers read per-id results for the detail.
        var result = bound == ResponseSuccess
            ? new PortalBindResult(PortalBindOutcome.Bound, null, null)
            : Interpret(bound, shortcutReturned: false, trigger: null);
        return (result, perId);
    }

    /// <summary>
    /// Outcome of a BindShortcuts response. The portal returns the shortcuts it actually bound —
    /// and an entry with a blank <c>trigger_description</c> is bound without keys. Response code 0
    /// means success generically, *not* that every requested id is present.
    /// </summary>
    internal static PortalBindResult Interpret(uint response, bool shortcutReturned, string? trigger)
    {
        // Code 1 is the user declining; any other non-zero code is treated as a failure with the
        // code in the message.
        if (response == ResponseCancelled)
            return new PortalBindResult(PortalBindOutcome.Declined, null, null);
        if (response != ResponseSuccess)
            return new PortalBindResult(PortalBindOutcome.Failed, null, "bind answered " + response);
        if (!shortcutReturned)
            return new PortalBindResult(PortalBindOutcome.Declined, null, "not in the bound list");
        // A null trigger means no trigger_description was sent and counts as Bound; only a present
        // but blank one counts as bound without keys.
        if (trigger != null && string.IsNullOrWhiteSpace(trigger))
            return new PortalBindResult(PortalBindOutcome.BoundWithoutKeys, null, null);
        return new PortalBindResult(PortalBindOutcome.Bound, trigger?.Trim(), null);
    }

    /// <summary>
    /// Derives the <c>/org/freedesktop/portal/desktop/request/SENDER/TOK</c> path the portal will
    /// answer on. The sender is our unique name without its leading colon and with dots turned to
    /// underscores. <see cref="RequestAsync"/> also watches the path the portal actually returns
    /// when it differs from this one.
    /// </summary>
    internal static string RequestPath(string uniqueName, string token)
    {
        // For example, ":1.42" with token "abc" gives ".../request/1_42/abc".
        string sender = uniqueName.TrimStart(':').Replace('.', '_');
        return PortalPath + "/request/" + sender + "/" + token;
    }

    internal static string NewToken()
    {
        // D-Bus object-path element: letters, digits, underscore.
        return "norlato_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the GlobalShortcuts interface version, or null when the portal does not offer it.
    /// </summary>
    private async Task<uint?> GetInterfaceVersionAsync()
    {
        try
        {
            MessageBuffer call;
            {
            using var message = _connection.GetMessageWriter();
            message.WriteMethodCallHeader(PortalService, PortalPath, PropertiesInterface, "Get", "ss");
            message.WriteString(ShortcutsInterface);
            message.WriteString("version");
            call = message.CreateMessage();
            }
            uint version = await _connection.CallMethodAsync(call, static (Message m, object? _) =>
            {
                var reader = m.GetBodyReader();
                string signature = reader.ReadSignature().ToString();
                // A version property of any type other than u is read as version 0, which still
                // counts as offered.
                return signature == "u" ? reader.ReadUInt32() : 0;
            }).WaitAsync(CallTimeout).ConfigureAwait(false);
            Log.Info("Shortcuts: portal offers GlobalShortcuts interface version " + version + ".", "hotkey");
            return version;
        }
        catch (Exception ex)
        {
            // Recorded rather than discarded: the watcher would otherwise report
            // "no portal" with nothing saying why.
            Log.Info("Shortcuts: no global shortcuts portal ("
                     + (ex is DBusException dbe ? dbe.ErrorName : ex.GetType().Name) + ").", "hotkey");
            return null;
        }
    }

    private async Task WatchSignalsAsync()
    {
        _watches.Add(await _connection.AddMatchAsync(
            new MatchRule { Type = MessageType.Signal, Sender = PortalService, Path = PortalPath,
                Interface = ShortcutsInterface, Member = "Activated" },
            static (Message m, object? _) =>
            {
                var body = m.GetBodyReader();
                return (body.ReadObjectPathAsString(), body.ReadString());
            },
            (exception, value, _, _) =>
            {
                if (exception is not null || Volatile.Read(ref _disposed) != 0) return;
                // Signals for other sessions on the same portal, or for ids this instance did not
                // request, are ignored.
                if (value.Item1 != _sessionHandle || !_ids.Contains(value.Item2)) return;
                // A throwing subscriber is logged and swallowed so it cannot break signal dispatch
                // on the connection.
                try { Activated?.Invoke(value.Item2); }
                catch (Exception ex)
                {
                    Log.Warn("Shortcut " + value.Item2 + ": press handler failed: " + ex.GetType().Name, "hotkey");
                }
            }, readerState: null, handlerState: null, emitOnCapturedContext: false).ConfigureAwait(false));

        _watches.Add(await _connection.AddMatchAsync(
            new MatchRule { Type = MessageType.Signal, Sender = PortalService, Path = PortalPath,
                Interface = ShortcutsInterface, Member = "ShortcutsChanged" },
            static (Message m, object? _) =>
            {
                var body = m.GetBodyReader();
                string session = body.ReadObjectPathAsString();
                var array = body.ReadArrayStart(DBusType.Struct);
                var changed = new List<(string Id, string? Trigger)>();
                while (body.HasNext(array))
                {
                    // Each array element is a struct, so the reader must align to an 8-byte
                    // boundary before reading its fields.
                    body.AlignStruct();
                    string id = body.ReadString();
                    var fields = body.ReadDictionaryOfStringToVariantValue();
                    // A missing trigger_description is passed on as null, which subscribers read
                    // as a cleared accelerator.
                    changed.Add((id, fields.TryGetValue("trigger_description", out var t)
                        ? AsString(t) : null));
                }
                return (session, changed);
            },
            (exception, value, _, _) =>
            {
                if (exception is not null || Volatile.Read(ref _disposed) != 0) return;
                if (value.Item1 != _sessionHandle) return;
                foreach (var (id, trigger) in value.Item2)
                {
                    if (!_ids.Contains(id)) continue;
                    try { TriggerChanged?.Invoke(id, trigger); } catch { /* surfaces own it */ }
                }
            }, readerState: null, handlerState: null, emitOnCapturedContext: false).ConfigureAwait(false));

        // The portal's bus name changing owner means it restarted, and our session went with it.
        _watches.Add(await _connection.AddMatchAsync(
            new MatchRule { Type = MessageType.Signal, Sender = BusService, Path = BusPath,
                Interface = BusService, Member = "NameOwnerChanged", Arg0 = PortalService },
            static (Message m, object? _) =>
            {
                var body = m.GetBodyReader();
                // NameOwnerChanged carries name, old owner and new owner; the first two are
                // skipped.
                body.ReadString();
                body.ReadString();
                return body.ReadString();
            },
            (exception, newOwner, _, _) =>
            {
                // Any owner change of the portal name counts as a restart, including the name
                // vanishing; the new owner itself is not inspected.
                if (exception is null) RaiseLost("the portal restarted");
            }, readerState: null, handlerState: null, emitOnCapturedContext: false).ConfigureAwait(false));

        // Not awaited: it completes only when the connection closes, which may be much later.
        _ = WatchDisconnectAsync();
    }

    /// <summary>Our own bus connection closing ends the session the same way.</summary>
    private async Task WatchDisconnectAsync()
    {
        try { await _connection.DisconnectedAsync().ConfigureAwait(false); }
        catch { /* closed either way */ }
        RaiseLost("the session bus connection closed");
    }

    /// <summary>
    /// Reports a lost session exactly once. Nothing is reported after <see cref="Dispose"/>
    /// or before a session exists.
    /// </summary>
    private void RaiseLost(string why)
    {
        // A disconnect caused by our own Dispose is silent because _disposed is set before the
        // connection is closed.
        if (Volatile.Read(ref _disposed) != 0 || _sessionHandle is null) return;
        // Both a portal restart and a closed connection can arrive; the exchange lets only the
        // first raise Lost.
        if (Interlocked.Exchange(ref _lostRaised, 1) != 0) return;
        Log.Warn("Shortcuts: desktop shortcut session ended: " + why + ".", "hotkey");
        try { Lost?.Invoke(); }
        catch { /* surfaces own it */ }
    }

    /// <summary>
    /// Correlates a portal Request: watches <c>Response</c> on the expected request path, issues
    /// the call, and also watches the path the call returns when it differs. The call itself is
    /// bounded by <see cref="CallTimeout"/>; the answer by <c>timeout</c>.
    /// </summary>
    private async Task<(uint Response, Dictionary<string, VariantValue> Results)> RequestAsync(string token,
        Func<MessageBuffer> buildCall, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that awaiting code never runs inline on the
        // connection's signal dispatch.
        var answer = new TaskCompletionSource<(uint, Dictionary<string, VariantValue>)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // An empty unique name still yields a path; the watch on the path the call actually
        // returns covers any mismatch.
        string requestPath = RequestPath(_connection.UniqueName ?? string.Empty, token);

        // The Response watch is in place before the call is sent, so a Response that arrives
        // before the call's reply cannot be missed.
        IDisposable watch = await WatchResponseAsync(requestPath, answer).ConfigureAwait(false);
        try
        {
            string actualPath = await _connection.CallMethodAsync(buildCall(),
                static (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString()).WaitAsync(CallTimeout, cancellationToken)
                .ConfigureAwait(false);

            IDisposable? other;
            // Some backends answer on a different path than the derived one; both watches complete
            // the same source, and TrySetResult lets only the first Response count.
            if (actualPath != requestPath)
            {
                other = await WatchResponseAsync(actualPath, answer).ConfigureAwait(false);
            }
            else
            {
                other = null;
            }
            using var active = other;
            // The reply to the call only names the request object; the real outcome comes in the
            // Response signal, bounded here by the caller's timeout, which for BindShortcuts is
            // the approval timeout.
            return await answer.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removed on every path, including timeout and cancellation, so an abandoned request
            // leaves no match rule on the connection.
            watch.Dispose();
        }
    }

    /// <summary>
    /// Watches the <c>Response</c> signal on one request path and completes <c>answer</c> with it.
    /// </summary>
    private ValueTask<IDisposable> WatchResponseAsync(string path,
        TaskCompletionSource<(uint, Dictionary<string, VariantValue>)> answer)
    {
        return _connection.AddMatchAsync(
            new MatchRule { Type = MessageType.Signal, Sender = PortalService, Path = path,
                Interface = RequestInterface, Member = "Response" },
            static (Message m, object? _) =>
            {
                var body = m.GetBodyReader();
                uint response = body.ReadUInt32();
                var results = body.ReadDictionaryOfStringToVariantValue();
                return (response, results);
            },
            static (exception, value, _, state) =>
            {
                if (exception is not null) return;
                ((TaskCompletionSource<(uint, Dictionary<string, VariantValue>)>)state!).TrySetResult(value);
            }, readerState: null, handlerState: answer, emitOnCapturedContext: false);
    }

    public void Dispose()
    {
        // Only the first call runs; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // The portal releases resources on Close; a session left open outlives our process.
        string? session = _sessionHandle;
        if (session is not null)
        {
            try
            {
                using var message = _connection.GetMessageWriter();
                // Sent without waiting for a reply so that Dispose never blocks, even while the
                // process is shutting down.
                message.WriteMethodCallHeader(PortalService, session, SessionInterface, "Close", signature: null,
                    MessageFlags.NoReplyExpected);
                _connection.TrySendMessage(message.CreateMessage());
            }
            catch { /* process is exiting */ }
        }

        // Remove the signal watches, then close the connection.
        foreach (var watch in _watches)
        {
            try { watch.Dispose(); } catch { /* may already be gone */ }
        }
        _watches.Clear();
        try { _connection.Dispose(); } catch { /* process is exiting */ }
    }

    /// <summary>
    /// Finds the trigger for one shortcut in an <c>a(sa{sv})</c> list, unwrapping nested variants.
    /// </summary>
    private static bool TryFindShortcut(VariantValue shortcuts, string shortcutId, out string? trigger)
    {
        trigger = null;
        shortcuts = Unwrap(shortcuts);
        // Anything but an array means no shortcut could be found.
        if (shortcuts.Type != VariantValueType.Array)
        {
            return false;
        }
        for (int i = 0; i < shortcuts.Count; i++)
        {
            var entry = Unwrap(shortcuts.GetItem(i));
            // Malformed entries are skipped rather than failing the whole lookup.
            if (entry.Type != VariantValueType.Struct || entry.Count < 2)
            {
                continue;
            }
            if (AsString(entry.GetItem(0)) != shortcutId)
            {
                continue;
            }
            var fields = Unwrap(entry.GetItem(1));
            if (fields.Type == VariantValueType.Dictionary)
            {
                for (int f = 0; f < fields.Count; f++)
                {
                    var pair = fields.GetDictionaryEntry(f);
                    if (AsString(pair.Key) == "trigger_description")
                    {
                        trigger = AsString(pair.Value);
                    }
                }
            }
            // A matching id with no trigger_description still counts as returned, with a null
            // trigger.
            return true;
        }
        return false;
    }

    private static string? ReadPath(Dictionary<string, VariantValue> results, string key)
    {
        return results.TryGetValue(key, out var value) ? AsString(value) : null;
    }

    private static string? AsString(VariantValue value)
    {
        value = Unwrap(value);
        return value.Type switch
        {
            VariantValueType.String => value.GetString(),
            VariantValueType.ObjectPath => value.GetObjectPathAsString(),
            _ => null,
        };
    }

    private static VariantValue Unwrap(VariantValue value)
    {
        // Nested variants are unwrapped to any depth until a non-variant value is reached.
        while (value.Type == VariantValueType.Variant)
        {
            value = value.GetVariantValue();
        }
        return value;
    }
}
