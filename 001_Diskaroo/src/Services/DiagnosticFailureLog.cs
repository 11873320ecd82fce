using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using TaldaTo.Diagnostics;
using TalviDex.Diagnostics;

namespace Diskaroo.Services;

/// <summary>
/// A thin, dedicated diagnostic sink for the values a single redacted WARN/ERROR line can't
/// carry: the structured auth failure (status code / OAuth server error / duration), and the
/// structured Checkout/Activation outcome.
///
/// <para>Auth failures are appended as one JSON object per line (JSONL) to
/// <c>auth-failures.jsonl</c>, and also flow into the in-process <see cref="DiagnosticLogBuffer"/>
/// ring via <see cref="DiagnosticLogBuffer.Warn"/>. Checkout/Activation outcomes never write their
/// own file — they only go into the ring.</para>
/// </summary>
internal static class DiagnosticFailureLog
{
    // Non-indented: one complete JSON object per line.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    // Serializes appends — concurrent callers otherwise race on the same file handle.
    private static readonly object FileLock = new();

    /// <summary>
    /// Records a structured auth failure. Every argument beyond <paramref name="class_"/> is
    /// optional and nullable — pass only what's known at the failure site. The freeform OAuth
    /// description and the whole JSON line go through <see cref="LogRedaction.Redact"/>.
    /// </summary>
    public static void LogAuthFailure(
        string class_,
        int? httpStatus = null,
        string? serverError = null,
        string? message = null,
        string? exceptionType = null,
        string? flow = null,
        string? provider = null,
        long? elapsedMs = null,
        DiagnosticLogBuffer? buffer = null,
        string? jsonlFilePath = null)
    {
        // Invariant culture and a fixed pattern give the same UTC millisecond timestamp under any
        // locale.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        // Null values stay as keys and are written as JSON null by the default options, so every
        // line carries the same field set.
        var props = new Dictionary<string, object?>
        {
            ["reason"] = class_,
            ["status_code"] = httpStatus,
            ["server_error"] = serverError,
            ["error_description"] = message is null ? null : LogRedaction.Redact(message),
            ["exception_type"] = exceptionType, ["source"] = flow,
            ["provider_hint"] = provider, ["duration_ms"] = elapsedMs, ["timestamp"] = timestamp
        };

        // The optional buffer and file path let a caller direct output away from the shared ring
        // and the default file.
        var ring = buffer ?? DiagnosticLogBuffer.Shared;
        // The ring line omits error_description and timestamp, which only the JSONL record
        // carries. Missing values are shown as "-".
        ring.Warn("auth",
            $"auth failed reason={class_} status={httpStatus?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} step={flow ?? "-"} provider={provider ?? "-"} " +
            $"exception={exceptionType ?? "-"} duration_ms={elapsedMs?.ToString(CultureInfo.InvariantCulture) ?? "-"}");

        // The file append comes after the ring write and swallows its own errors, so a failed
        // append never loses the ring entry.
        AppendJsonl(props, jsonlFilePath ?? DiagnosticPaths.AuthFailuresLogFile);
    }

    /// <summary>
    /// Records a checkout failure as a WARN in the in-process ring, which the user can read/copy
    /// from the Diagnostics tab. No separate file is written.
    /// </summary>
    public static void LogCheckoutFailure(string failureClass, int? httpStatus = null, string? serverError = null,
        string? exceptionType = null, string? endpoint = null, long? elapsedMs = null, DiagnosticLogBuffer? buffer = null)
        => (buffer ?? DiagnosticLogBuffer.Shared).Warn("checkout",
            $"checkout failed step={failureClass} status={httpStatus?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} endpoint={RedactEndpoint(endpoint)} " +
            $"exception={exceptionType ?? "-"} elapsed_ms={elapsedMs?.ToString(CultureInfo.InvariantCulture) ?? "-"}");

    /// <summary>
    /// Records an activation outcome as an INFO in the in-process ring; no separate durable file.
    /// </summary>
    public static void LogActivation(string outcome, int? attempt = null, int? statusCode = null,
        string? serverError = null, string? entitlementState = null, DiagnosticLogBuffer? buffer = null)
        => (buffer ?? DiagnosticLogBuffer.Shared).Info("activation",
            $"activation {outcome} attempt={attempt?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"status={statusCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} entitlement={entitlementState ?? "-"}");

    private static string RedactEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return "-";
        // Keep scheme://host/path, drop any query string (which can carry a token or user id).
        try
        {
            // Only scheme, host and path are kept: a query such as ?id=42 is dropped, and so is
            // any port, since Host excludes it. Relative or unparsable input gets only the generic
            // redaction.
            if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
                return LogRedaction.Redact($"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}");
        }
        catch { /* fall through to the raw redaction below */ }
        return LogRedaction.Redact(endpoint);
    }

    private static void AppendJsonl(IReadOnlyDictionary<string, object?> props, string filePath)
    {
        try
        {
            var parent = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // Serialization and redaction run outside the lock; only the append itself is
            // serialized.
            var line = LogRedaction.Redact(JsonSerializer.Serialize(props, JsonOptions)) + Environment.NewLine;
            lock (FileLock)
                File.AppendAllText(filePath, line, Encoding.UTF8);
        }
        catch { /* the sink must never throw into its caller */ }
    }
}
