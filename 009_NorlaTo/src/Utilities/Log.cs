using System;
using System.IO;
using System.Text.RegularExpressions;
using NorlaTo.Models;
using NorlaTo.Services;

namespace NorlaTo.Utilities;

/// <summary>
/// Shared redaction gate for log text before it is stored or sent anywhere.
/// </summary>
public static partial class LogRedaction
{
    // Keyed secrets: a known key name, then ':' or '=', then the value.
    [GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|set-cookie)\b\s*[:=]\s*(?:(?:bearer|basic|digest|negotiate|token)\s+)?\S+")]
    private static partial Regex KeyedSecretRegex();
    // A compact JWT: three base64url segments.
    [GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial Regex JwtRegex();
    // Opaque token/key-shaped blob.
    [GeneratedRegex(@"\b[A-Za-z0-9+/_-]{24,}={0,2}\b")]
    private static partial Regex OpaqueBlobRegex();
    // Email-identifier shape: ordinary local-part/domain characters.
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();
    // IPv4 with optional :port, whole-token at word boundaries.
    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b")]
    private static partial Regex Ipv4Regex();
    // IPv6: two or more colon-terminated hex groups then a final group
    // (prevents the token pass from mangling IPv6).
    [GeneratedRegex(@"\b(?:[A-Fa-f0-9]{1,4}:){2,}[A-Fa-f0-9]{1,4}\b")]
    private static partial Regex Ipv6Regex();
    // Known absolute home/etc prefixes, with a leading boundary so an unrelated
    // path suffix is not captured.
    [GeneratedRegex(@"(?<![\w./])/(?:home|Users|root|var|tmp|mnt|media|opt|srv)(?:/[^\s:\x22']*)?")]
    private static partial Regex AbsPathRegex();

    /// <summary>
    /// Redacts one log line to the locked status-page contract: keyed secrets
    /// (including a dotted value), obvious JWTs, email identifiers, IPv4/IPv6
    /// shapes, opaque blobs, and known absolute home prefixes. Used by the
    /// failure log, the auto-report pipeline, and the support bundle wherever
    /// logs are read or uploaded.
    /// </summary>
    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return string.Empty;
        }

        var result = line;
        // Keeps the key and replaces the value: "token: abc.def" becomes "token=<redacted>". The
        // separator is normalised to '=' and spacing before it is kept.
        result = KeyedSecretRegex().Replace(result, m =>
        {
            return m.Value.Split(new[] { ':', '=' }, 2)[0] + "=<redacted>";
        });
        // JWTs are replaced before the email and blob passes so their dotted segments are removed
        // whole rather than partly masked.
        result = JwtRegex().Replace(result, "<redacted-token>");
        result = EmailRegex().Replace(result, m => EmailMasking.Mask(m.Value));
        result = Ipv4Regex().Replace(result, "<redacted-ip>");
        // IPv4 and IPv6 run before the blob pass; otherwise a long hex run could be swallowed as
        // an opaque blob first.
        result = Ipv6Regex().Replace(result, "<redacted-ip>");
        // Any 24+ character run of base64/url-safe characters is treated as a secret, which also
        // catches long plain identifiers.
        result = OpaqueBlobRegex().Replace(result, "<redacted>");
        // Paths run last; the lookbehind stops a match in the middle of a longer path, such as
        // "x/home/...".
        result = AbsPathRegex().Replace(result, "<redacted>");
        return result;
    }
}

/// <summary>
/// Small append-only diagnostic log that lives under the XDG state directory and
/// is also mirrored to stderr. It rotates at a fixed size so it can never grow
/// unbounded, and it feeds the diagnostic log buffer.
/// </summary>
public static class Log
{
    // Plenty for a triage session, small enough to paste into a report by hand.
    private const long MaxLogBytes = 10 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly string LogPath = ResolveLogPath();

    // A local tool, not a service: keeping a month of logs around is noise, and a
    // week is more than long enough to cover the "reproduce it, then open the
    // report" loop this client runs on.
    private static readonly TimeSpan MaxRotatedLogAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Category used by every call that does not name one of its own. Every log
    /// line always carries a category (shared logging contract) — there is no
    /// ungrouped log — so <see cref="Warn(string, Exception, string)"/> and its
    /// siblings default to this rather than leaving the field empty.
    /// </summary>
    public const string DefaultCategory = "app";

    /// <summary>Whether each line is also written to stderr.</summary>
    public static volatile bool MirrorToStderr = true;

    /// <summary>
    /// Pruning runs once on first use of Log, so a stale .log.1 is removed even if no rotation ever
    /// occurs.
    /// </summary>
    static Log()
    {
        PruneOldRotatedLog();
    }

    /// <summary>
    /// Most app code reaches the parsed settings file through
    /// <see cref="SettingsService.Shared"/>, but taking a hard dependency on that
    /// singleton from the logger itself is not worth it. The app host wires this
    /// up once instead.
    /// </summary>
    public static Func<AppSettings>? SettingsProvider { get; set; }

    /// <summary>Absolute path of the current log file.</summary>
    public static string Path => LogPath;

    private static string RotatedLogPath => LogPath + ".1";

    private static string ResolveLogPath()
    {
        var stateBase = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (string.IsNullOrWhiteSpace(stateBase))
        {
            // Falls back to ~/.local/state, the XDG default for state data.
            stateBase = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        }
        var dir = System.IO.Path.Combine(stateBase, "NorlaTo");
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
            // If this fails the write path below will fail silently too; the
            // logger must never be the thing that crashes the tray.
        }
        return System.IO.Path.Combine(dir, "norlato.log");
    }

    // Deletes the previous generation, `.log.1`, once it is older than
    // MaxRotatedLogAge. Runs at startup and before each rotation check.
    private static void PruneOldRotatedLog()
    {
        try
        {
            if (!File.Exists(RotatedLogPath))
            {
                return;
            }
            // Age is measured from the rotated file's last write, which is the moment it was
            // rotated out.
            if (File.GetLastWriteTimeUtc(RotatedLogPath) < DateTime.UtcNow - MaxRotatedLogAge)
            {
                File.Delete(RotatedLogPath);
            }
        }
        catch
        {
            // Best-effort, same posture as the rest of this class.
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            PruneOldRotatedLog();
            var info = new FileInfo(LogPath);
            // Rotation happens only once the live file reaches 10 MiB; at most two generations
            // exist: the live file and .log.1.
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }
            if (File.Exists(RotatedLogPath))
            {
                File.Delete(RotatedLogPath);
            }
            // Move fails if the target exists, hence the delete just above.
            File.Move(LogPath, RotatedLogPath);
        }
        catch
        {
            // Best-effort, same reasoning as ResolveLogPath: a logger that can
            // block or throw on the hot path is worse than a log file that grows.
        }
    }

    public static void Info(string message, string category = DefaultCategory)
    {
        Write("INFO", "info", category, message, exception: null);
    }

    public static void Warn(string message, string category = DefaultCategory)
    {
        Write("WARN", "warn", category, message, exception: null);
    }

    public static void Error(string message, string category = DefaultCategory)
    {
        Write("ERROR", "error", category, message, exception: null);
    }

    /// <summary>
    /// Verbose-diagnostics line: local-only (mirrored to
    /// <see cref="DiagnosticLogBuffer"/> and stderr, never forwarded to the
    /// error firehose), and gated on the shared setting's two components, the
    /// switch plus its enable stamp. A switch older than a day is cleared and
    /// persisted here, lazily at the point of use rather than in a background
    /// loop while the app sits idle.
    /// </summary>
    public static void Debug(string message, string category = DefaultCategory)
    {
        var settings = SettingsProvider?.Invoke();
        if (settings == null)
        {
            return;
        }
        if (settings.VerboseDiagnosticsEnabled && settings.VerboseDiagnosticsEnabledAt > 0)
        {
            // Verbose mode expires 86400 seconds, one day, after its enable stamp; the line that
            // triggers expiry is itself dropped.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - settings.VerboseDiagnosticsEnabledAt > 86400)
            {
                settings.VerboseDiagnosticsEnabled = false;
                settings.VerboseDiagnosticsEnabledAt = 0;
                settings.Save();
                return;
            }
        }
        // A switch that is on but has a zero stamp never expires and keeps logging.
        if (!settings.VerboseDiagnosticsEnabled)
        {
            return;
        }
        Write("DEBUG", "debug", category, message, exception: null);
    }

    public static void Error(string message, Exception exception, string category = DefaultCategory)
    {
        Write("ERROR", "error", category, message, exception);
    }

    public static void Warn(string message, Exception exception, string category = DefaultCategory)
    {
        Write("WARN", "warn", category, message, exception);
    }

    private static void Write(string fileLevel, string bufferLevel, string category, string message, Exception? exception)
    {
        // The file and stderr line carry no category; category only reaches the buffer and the
        // firehose.
        var line = $"{DateTimeOffset.UtcNow:O} [{fileLevel}] {message}";
        if (MirrorToStderr)
        {
            Console.Error.WriteLine(line);
        }
        try
        {
            DiagnosticLogBuffer.Shared.Add(bufferLevel, category, message, exception);
        }
        catch
        {
            // Best-effort only — see the file-append catch below.
        }
        // Warnings and errors are forwarded before the file append so a
        // disk-full or permissions failure on this machine cannot swallow the
        // one record we actually wanted to ship.
        if (bufferLevel == "warn" || bufferLevel == "error")
        {
            try
            {
                TaldaTo.Diagnostics.ErrorFirehoseClient.Shared?.Observe(
                    bufferLevel, category, message, exception);
            }
            catch
            {
                // Diagnostics must never break a diagnostic or an app action.
            }
        }
        try
        {
            // Rotation and append share one lock so no writer appends to a file being moved.
            lock (Gate)
            {
                RotateIfNeeded();
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Deliberately swallowed — see ResolveLogPath.
        }
    }
}
