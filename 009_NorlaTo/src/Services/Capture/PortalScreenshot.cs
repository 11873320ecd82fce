global using Tmds.DBus.Protocol;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Capture;

/// <summary>
/// The <c>org.freedesktop.portal.Screenshot</c> desktop portal: the supported way for an
/// application to ask the desktop for a full screenshot on Wayland, where there is no
/// global cursor position or coordinate space to snip against.
/// </summary>
/// <remarks>
/// A failure here - no portal on the bus, no screenshot interface, or permission refused - is a
/// soft condition, never an error: every outcome is reported as a result the caller branches on.
/// </remarks>
internal static class PortalScreenshot
{
    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalPath = "/org/freedesktop/portal/desktop";
    private const string ScreenshotInterface = "org.freedesktop.portal.Screenshot";
    private const string RequestInterface = "org.freedesktop.portal.Request";
    private const string RegistryInterface = "org.freedesktop.host.portal.Registry";
    private const string PropertiesInterface = "org.freedesktop.DBus.Properties";

    internal const uint ResponseSuccess = 0;

    internal const uint ResponseCancelled = 1;

    /// <summary>Any answer at all arrives quickly; this only stops a hung call hanging the app.</summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long the desktop has to answer a screenshot request, which may wait on the user.</summary>
    internal static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Whether the portal offers the screenshot interface, and its version.
    /// </summary>
    /// <remarks>
    /// No session bus, a timeout, a refused call or a rejected connection is <c>null</c>, so a
    /// broken freedesktop install cannot cost the user a capture they would otherwise have had.
    /// </remarks>
    public static async Task<uint?> ProbeAsync(CancellationToken ct = default)
    {
        var address = Address.Session;
        if (string.IsNullOrEmpty(address))
            return null;

        Connection? connection = null;
        try
        {
            connection = await ConnectAsync(address).ConfigureAwait(false);

            // The timeout covers only the version call; connecting is not under CallTimeout.
            var version = await GetVersionAsync(connection).WaitAsync(CallTimeout, ct)
                .ConfigureAwait(false);
            return version;
        }
        // All probe failures are soft: a broken freedesktop install must not take the capture
        // shortcut down. The outcome is recorded via the log instead.
#pragma warning disable CA1031
        catch (Exception e)
        {
            Log.Info("Screenshot portal probe: none (" +
                     ((e as DBusException)?.ErrorName ?? e.GetType().Name) + ").", "capture");
            return null;
        }
#pragma warning restore CA1031
        finally
        {
            connection?.Dispose();
        }
    }

    /// <summary>
    /// Run one capture: call <c>Screenshot</c>, wait for the <c>Response</c> signal, then copy
    /// the answer to <paramref name="destinationPath"/>. Never throws: every outcome is a
    /// <see cref="PortalShotOutcome"/> the caller branches on, with a short description.
    /// </summary>
    public static async Task<PortalShotResult> TakeAsync(
        bool interactive, string destinationPath, CancellationToken ct = default)
    {
        var address = Address.Session;
        if (string.IsNullOrEmpty(address))
            return new PortalShotResult(PortalShotOutcome.NotOffered, null, "no session bus");

        Connection? connection;
        try
        {
            connection = await ConnectAsync(address).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            return new PortalShotResult(PortalShotOutcome.NotOffered, null, "session bus: " +
                                                                            e.GetType().Name);
        }

        try
        {
            // A refused registration is answered by reopening the bus and going on regardless.
            if (!await TryRegisterAppIdAsync(connection, "dev.lanvabex.norlato").ConfigureAwait(false))
            {
                // The failed call may leave this connection unusable, so a fresh one is opened
                // rather than reused.
                connection.Dispose();
                connection = await ConnectAsync(address).ConfigureAwait(false);
            }

            var version = await GetVersionAsync(connection).WaitAsync(CallTimeout, ct)
                .ConfigureAwait(false);
            if (version is null)
                return new PortalShotResult(PortalShotOutcome.NotOffered, null,
                    "no screenshot interface");

            // Captured before the request goes out, so the adopt step can tell a file written
            // by this capture from an older one.
            var startedUtc = DateTime.UtcNow;
            var token = NewToken();

            var (response, uri) = await RequestAsync(connection, token, interactive, ct)
                .ConfigureAwait(false);

            var result = Interpret(response, uri);
            if (result.Outcome is not PortalShotOutcome.Ok)
                return result;

            return AdoptFile(result.Path!, destinationPath, startedUtc)
                ? new PortalShotResult(PortalShotOutcome.Ok, destinationPath, null)
                : new PortalShotResult(PortalShotOutcome.Failed, null,
                    "the picture could not be read");
        }
        // The catch-all is inherent at this boundary: the method above documents that every
        // outcome is a PortalShotResult, never an exception. The error name rides along so the
        // outcome is a known class.
#pragma warning disable CA1031
        catch (Exception e)
        {
            // A timeout from WaitAsync is reported with its own text; other errors use the D-Bus
            // error name or the exception type.
            var error = e is TimeoutException ? "no answer from the desktop" :
                e is DBusException d ? d.ErrorName :
                e is OperationCanceledException ? "cancelled" : e.GetType().Name;
            // "The service is simply not there" is the desktop without a screenshot portal -
            // the quiet fallback case, not a failure.
            return new PortalShotResult(
                e is DBusException { ErrorName: "org.freedesktop.DBus.Error.UnknownMethod" or
                                          "org.freedesktop.DBus.Error.ServiceUnknown" or
                                          "org.freedesktop.DBus.Error.UnknownInterface" }
                    ? PortalShotOutcome.NotOffered
                    : e is OperationCanceledException
                        ? PortalShotOutcome.Cancelled
                        : PortalShotOutcome.Failed,
                null, error);
        }
#pragma warning restore CA1031
        finally
        {
            // The connection is dropped only after the answer arrives, because disposing earlier
            // would remove the Response watches.
            connection.Dispose();
        }
    }

    /// <summary>
    /// Map a Response signal's fields to a result.
    /// </summary>
    internal static PortalShotResult Interpret(uint response, string? uri)
    {
        if (response == ResponseCancelled)
            return new PortalShotResult(PortalShotOutcome.Cancelled, null, null);
        // Every response code other than 0 and 1 is a refusal, including codes beyond 2.
        if (response != ResponseSuccess)
            return new PortalShotResult(PortalShotOutcome.Refused, null, "answered " + response);

        var path = LocalPath(uri);
        return path is null
            ? new PortalShotResult(PortalShotOutcome.Failed, null, "no picture in the answer")
            : new PortalShotResult(PortalShotOutcome.Ok, path, null);
    }

    /// <summary>The local path behind a <c>file://</c> uri, or <c>null</c> if it is not one.</summary>
    internal static string? LocalPath(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return null;
        // Only absolute file uris are accepted; surrounding whitespace is trimmed first.
        if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var parsed) || !parsed.IsFile)
            return null;
        var path = parsed.LocalPath;
        // A relative or UNC-style path cannot be opened locally, so it is treated as no picture.
        return Path.IsPathRooted(path) ? path : null;
    }

    /// <summary>
    /// Copy the portal's picture to the destination, and remove the desktop's copy when this
    /// request wrote it.
    /// </summary>
    internal static bool AdoptFile(string sourcePath, string destinationPath, DateTime requestStartedUtc)
    {
        try
        {
            var source = new FileInfo(sourcePath);
            // A zero-length file counts as no picture, so nothing is copied and the desktop's file
            // is kept.
            if (!source.Exists || source.Length == 0)
                return false;

            File.Copy(sourcePath, destinationPath, overwrite: true);

            // Only a file this request wrote may be removed: one stamped before the request was
            // sent is not ours.
            if (source.LastWriteTimeUtc >= requestStartedUtc.AddSeconds(-2))
            {
                // Left behind, not corrupted: the copy above is already complete
                try
                {
                    File.Delete(sourcePath);
                }
                catch (Exception e)
                {
                    Log.Info("Screenshot portal: could not remove the desktop's copy (" +
                             e.GetType().Name + ").", "capture");
                }
            }

            return true;
        }
        // File errors are the whole risk set of a copy that may have died half-way.
#pragma warning disable CA1031
        catch (Exception e)
        {
            Log.Warn("Screenshot portal: picture not adopted (" + e.GetType().Name + ").", "capture");
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// A fresh handle token: a fixed ASCII prefix and 12 random hex characters.
    /// </summary>
    internal static string NewToken()
            => "norlato_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>
    /// Where the request's answer will be sent: the unique bus name with `.` as `_` and a
    /// leading colon dropped (<c>:1.2937</c> becomes <c>1_2937</c>). Getting it wrong sends
    /// the answer nowhere and times out silently.
    /// </summary>
    internal static string RequestPath(string uniqueName, string token)
            => PortalPath + "/request/" + uniqueName.TrimStart(':').Replace('.', '_') + "/" + token;

    /// <summary>
    /// Opens a connection to the given bus, disposing of it again if connecting fails.
    /// </summary>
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

    private static async Task<bool> TryRegisterAppIdAsync(Connection connection, string appId)
    {
        try
        {
            await connection.CallMethodAsync(CreateMessage()).WaitAsync(CallTimeout)
                .ConfigureAwait(false);
            return true;
        }
        // Any failure only tells the caller to reconnect.
#pragma warning disable CA1031
        catch (Exception)
        {
            return false;
        }
#pragma warning restore CA1031

        MessageBuffer CreateMessage()
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteMethodCallHeader(PortalService, PortalPath, RegistryInterface,
                "Register", "sa{sv}");
            writer.WriteString(appId);
            var options = writer.WriteDictionaryStart();
            writer.WriteDictionaryEnd(options);
            return writer.CreateMessage();
        }
    }

    /// <summary>
    /// The interface's <c>version</c> property, read raw; <c>null</c> when the call is refused.
    /// </summary>
    private static async Task<uint?> GetVersionAsync(Connection connection)
    {
        try
        {
            var version = await connection.CallMethodAsync(CreateMessage(), static (message, _) =>
                {
                    var body = message.GetBodyReader();
                    // A value of any other type than `u` reads as 0.
                    return body.ReadSignature().ToString() != "u" ? 0U : body.ReadUInt32();
                }).ConfigureAwait(false);
            return version;
        }
        catch (DBusException)
        {
            return null;
        }

        MessageBuffer CreateMessage()
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteMethodCallHeader(PortalService, PortalPath, PropertiesInterface,
                "Get", "ss");
            writer.WriteString(ScreenshotInterface);
            writer.WriteString("version");
            return writer.CreateMessage();
        }
    }

    /// <summary>
    /// One Screenshot call, and the Response that answers it. The watch on the expected request
    /// path is set up before the call; the call's own reply carries the actual handle, which is
    /// checked and watched as well when it differs.
    /// </summary>
    private static async Task<(uint Response, string? Uri)> RequestAsync(
        Connection connection,
        string token, bool interactive, CancellationToken ct)
    {
        // Continuations run asynchronously so completing the answer from a signal handler does not
        // run the awaiting code inline on the connection's dispatch.
        var answer = new TaskCompletionSource<(uint, string?)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A missing unique name predicts a path no answer is sent to; the returned handle then
        // gets its own watch below.
        var expected = RequestPath(connection.UniqueName ?? string.Empty, token);

        using var watch = await WatchResponseAsync(connection, expected, answer)
            .ConfigureAwait(false);

        var handle = await connection.CallMethodAsync(CreateMessage(),
            static (message, _) => message.GetBodyReader().ReadObjectPathAsString())
        .WaitAsync(CallTimeout, ct).ConfigureAwait(false);

        // Normally the object the watch is armed on; only a reply that reports a different
        // handle needs a second watch.
        using var other = handle == expected
            ? null
            : await WatchResponseAsync(connection, handle, answer).ConfigureAwait(false);

        return await answer.Task.WaitAsync(AnswerTimeout, ct).ConfigureAwait(false);

        MessageBuffer CreateMessage()
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteMethodCallHeader(PortalService, PortalPath, ScreenshotInterface,
                "Screenshot", "sa{sv}");
            // An empty parent window string means no parent window is given.
            writer.WriteString(string.Empty);
            var options = writer.WriteDictionaryStart();
            writer.WriteDictionaryEntryStart();
            writer.WriteString("handle_token");
            writer.WriteVariantString(token);
            writer.WriteDictionaryEntryStart();
            writer.WriteString("interactive");
            writer.WriteVariantBool(interactive);
            writer.WriteDictionaryEntryStart();
            writer.WriteString("modal");
            // The request is never modal, so the dialog does not block other windows.
            writer.WriteVariantBool(false);
            writer.WriteDictionaryEnd(options);
            return writer.CreateMessage();
        }
    }

    private static ValueTask<IDisposable> WatchResponseAsync(
        Connection connection, string path,
        TaskCompletionSource<(uint Response, string? Uri)> answer)
            => connection.AddMatchAsync<(uint, string?)>(new MatchRule
            {
                Type = MessageType.Signal,
                Sender = PortalService,
                Path = path,
                Interface = RequestInterface,
                Member = "Response"
            }, static (message, _) =>
            {
                var body = message.GetBodyReader();
                var response = body.ReadUInt32();
                var results = body.ReadDictionaryOfStringToVariantValue();
                return (response, results.TryGetValue("uri", out var uri) ? AsString(uri) : null);
            }, static (exception, value, _, state) =>
            {
                // Both watches share one source, so TrySetResult keeps only the first answer and
                // ignores a second. A failed watch leaves the task pending until AnswerTimeout or
                // cancellation.
                if (exception is null)
                    ((TaskCompletionSource<(uint, string?)>)state!).TrySetResult(value);
            }, null, answer, false);

    /// <summary>
    /// The uri from the <c>results</c> map: a string or an object path, possibly wrapped in
    /// variants; anything else is <c>null</c>.
    /// </summary>
    private static string? AsString(VariantValue value)
    {
        // Variants can be nested, so every wrapper is peeled off before the type is checked.
        while (value.Type == VariantValueType.Variant)
            value = value.GetVariantValue();
        return value.Type switch
        {
            VariantValueType.ObjectPath => value.GetObjectPathAsString(),
            VariantValueType.String => value.GetString(),
            _ => null
        };
    }
}
