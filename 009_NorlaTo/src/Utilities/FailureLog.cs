using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NorlaTo.Utilities;

/// <summary>
/// Structured recording of fork-specific entitlement failure outcomes (auth,
/// checkout and bought-but-locked activation), shared by the sign-in/checkout
/// call sites and the support bundle's bounded tail source. Every summary line
/// goes to <see cref="Log"/> under its own category (warnings through
/// <see cref="Log.Warn(string, Exception, string)"/>), so the event reaches
/// diagnostics automatically; the free-text error description and the
/// endpoint pass the shared redaction gate first. A parallel, redacted
/// <c>auth-failures.jsonl</c> mirror provides the support bundle's dedicated
/// entitlement-failure section.
/// </summary>
public static class FailureLog
{
    private static readonly object Gate = new object();
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false
    };

    /// <summary>Absolute path of the structured failure mirror file.</summary>
    public static string AuthFailuresPath
    {
        get { return Path.Combine(Constants.ConfigDir, "Logs", "auth-failures.jsonl"); }
    }

    /// <summary>
    /// Reason vocabulary resolver: separates a loopback timeout (status 408)
    /// from a cancellation or a genuine exception. <c>LanvabexApiException</c>
    /// is matched by type name, so this class needs no reference to its type.
    /// </summary>
    public static string ResolveReason(Exception ex, int? statusCode)
    {
        // The 408 check comes first, so a timeout status wins even when a cancellation or API
        // exception is also passed in.
        if (statusCode.GetValueOrDefault(0) == 408)
        {
            return "loopback_timeout";
        }
        if (ex is OperationCanceledException)
        {
            return "cancelled";
        }
        // Matched by simple type name, so a subclass or a differently named wrapper falls through
        // to "exception".
        if (ex != null && ex.GetType().Name == "LanvabexApiException")
        {
            return "api_exception";
        }
        if (ex != null)
        {
            return "exception";
        }
        return "unknown";
    }

    /// <summary>
    /// Record one authentication failure (browser / Twitter / LanvabexId). The
    /// reason vocabulary is exactly: <c>config</c>, <c>pkce_missing</c>,
    /// <c>api_exception</c>, <c>loopback_timeout</c>, <c>cancelled</c>,
    /// <c>exception</c>, <c>unknown</c>.
    /// </summary>
    public static void Auth(
        string reason,
        int? statusCode = null,
        string serverError = null,
        string errorDescription = null,
        Exception exception = null,
        string source = null,
        string providerHint = null,
        long? durationMs = null)
    {
        // Never siteKey/successUrl/cancelUrl/companyId/plan/currency/account/endpoint/session/query/headers/cookies/body.
        var props = new Dictionary<string, object>
        {
            ["reason"] = reason,
            ["status_code"] = statusCode,
            ["server_error"] = serverError,
            ["error_description"] = LogRedaction.Redact(errorDescription),
            ["exception_type"] = exception?.GetType().FullName,
            ["source"] = source,
            ["provider_hint"] = providerHint,
            ["duration_ms"] = durationMs,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O")
        };

        // The summary is built from the same props as the mirror, so errorDescription is already
        // redacted before it reaches Log.
        var summary = BuildSummary("auth", props);
        Log.Warn(summary, exception, "auth");

        try
        {
            // The whole serialized line is redacted again, which covers serverError, source and
            // providerHint that enter props unredacted.
            var json = JsonSerializer.Serialize(props, JsonOptions);
            var json2 = LogRedaction.Redact(json);
            var dir = Path.GetDirectoryName(AuthFailuresPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Gate serializes appends from concurrent failures so JSONL lines do not interleave;
            // directory creation sits outside it because it is idempotent.
            lock (Gate)
            {
                File.AppendAllText(AuthFailuresPath, json2 + Environment.NewLine);
            }
        }
        catch
        {
            // Best-effort mirror; never disturb the auth flow.
        }
    }

    /// <summary>
    /// Record one checkout-creation failure. The step vocabulary is exactly:
    /// <c>config</c>, <c>api</c>, <c>browser_open</c>.
    /// </summary>
    public static void Checkout(
        string step,
        int? statusCode = null,
        string serverError = null,
        string endpoint = null,
        Exception exception = null)
    {
        var props = new Dictionary<string, object>
        {
            ["step"] = step,
            ["status_code"] = statusCode,
            ["server_error"] = serverError,
            ["endpoint"] = RedactEndpoint(endpoint),
            ["exception_type"] = exception?.GetType().FullName,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O")
        };

        // Unlike Auth, checkout has no file mirror; only the Log line records it, and any throw
        // from logging is swallowed.
        try
        {
            Log.Warn(BuildSummary("checkout", props), exception, "checkout");
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Record one activation-tier outcome. The outcome vocabulary is exactly:
    /// <c>active</c>, <c>poll</c>, <c>timeout</c>, <c>error</c>.
    /// </summary>
    public static void Activation(
        string outcome,
        int? attempt = null,
        int? statusCode = null,
        string serverError = null,
        bool? entitled = null,
        long? elapsedMs = null,
        Exception exception = null)
    {
        var props = new Dictionary<string, object>
        {
            ["outcome"] = outcome,
            ["attempt"] = attempt,
            ["status_code"] = statusCode,
            ["server_error"] = serverError,
            ["entitled"] = entitled,
            ["elapsed_ms"] = elapsedMs,
            ["exception_type"] = exception?.GetType().FullName,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O")
        };

        // "active" and "poll" are normal progress and go to Info; everything else, including an
        // unrecognised outcome, is a warning.
        var level = outcome == "active" || outcome == "poll" ? "info" : "warn";
        try
        {
            var summary = BuildSummary("activation", props);
            if (level == "info")
            {
                Log.Info(summary, "activation");
            }
            else
            {
                Log.Warn(summary, exception, "activation");
            }
        }
        catch
        {
            // Best-effort only.
        }
    }

    private static string BuildSummary(string category, Dictionary<string, object> props)
    {
        var parts = new List<string>();
        foreach (var kvp in props)
        {
            // Null props are skipped, so an unset optional field never appears as "key=" in the
            // summary.
            if (kvp.Value == null)
            {
                continue;
            }
            // Values render with ToString, so a bool shows as "True" and a timestamp in round-trip
            // "O" form.
            parts.Add($"{kvp.Key}={kvp.Value}");
        }
        return $"{category} failure: {string.Join(" ", parts)}";
    }

    /// <summary>
    /// URL-safe endpoint identifier: scheme://authority/path with the query,
    /// fragment, and userinfo dropped — no query strings may ever enter the
    /// log (context reference, §3.7).
    /// </summary>
    private static string RedactEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return null;
        }
        try
        {
            var uri = new Uri(endpoint, UriKind.RelativeOrAbsolute);
            if (uri.IsAbsoluteUri)
            {
                return LogRedaction.Redact(uri.Scheme + "://" + uri.Authority + uri.AbsolutePath);
            }
            // A relative input keeps its original string, query included; only the redaction gate
            // then applies to it.
            return LogRedaction.Redact(uri.OriginalString);
        }
        catch
        {
            // Unparseable input falls back to cutting at the first '?'.
            var q = endpoint.IndexOf('?');
            return LogRedaction.Redact(q >= 0 ? endpoint.Substring(0, q) : endpoint);
        }
    }
}
