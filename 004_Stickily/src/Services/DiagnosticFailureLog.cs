/*
 * Turns failures from auth, checkout, activation, sync and persistence flows into one-line entries
 * in the shared DiagnosticLogBuffer, with endpoint paths and messages passed through LogRedaction.
 * Only Auth also writes a structured record to Logs/auth-failures.jsonl through AppendJsonLine,
 * which rotates the file at 10 MiB and restricts its mode. The file write swallows its own errors,
 * so callers such as AutoStickiService can log and carry on.
 */
using System.Text.Json;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Records failures on high-value flows so diagnostic logs show which step broke
/// and which HTTP status or phase.
/// </summary>
internal static class DiagnosticFailureLog
{
    private static readonly object FileSync = new();
    /// <summary>
    /// Non-indented so each record stays on one line of the JSONL file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private static string AuthFailuresPath =>
        Path.Combine(AppPaths.AppDataDirectory, "Logs", "auth-failures.jsonl");

    /// <summary>
    /// serverError and errorDescription are redacted in the file record; the timestamp uses the
    /// round-trip "o" format.
    /// </summary>
    public static void Auth(
        string reason,
        int? statusCode,
        string? serverError,
        string? errorDescription,
        string? exceptionType,
        string source,
        string? providerHint,
        long durationMs)
    {
        var props = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["status_code"] = statusCode,
            ["server_error"] = Scrub(serverError),
            ["error_description"] = Scrub(errorDescription),
            ["exception_type"] = exceptionType,
            ["source"] = source,
            ["provider_hint"] = providerHint,
            ["duration_ms"] = durationMs,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
        };
        DiagnosticLogBuffer.Shared.Add(
            "warning",
            "auth",
            $"auth failure reason={reason} status={statusCode?.ToString() ?? "n/a"} " +
            $"server_error={serverError ?? "n/a"} step={source} provider={providerHint ?? "n/a"} " +
            $"duration_ms={durationMs}");
        AppendJsonLine(AuthFailuresPath, props);
    }

    public static void Checkout(string step, int? statusCode, string? serverError, string? endpointPath)
    {
        DiagnosticLogBuffer.Shared.Add(
            "warning",
            "checkout",
            $"checkout failure step={step} status={statusCode?.ToString() ?? "n/a"} " +
            $"server_error={serverError ?? "n/a"} endpoint={LogRedaction.Redact(endpointPath)}");
    }

    public static void Activation(
        string step,
        int attempt,
        int? statusCode,
        string? serverError,
        string entitlementState)
    {
        // "statusCode is >= 400" is false for null, so a missing status logs as info; e.g. 401 is
        // a warning, 200 is info.
        DiagnosticLogBuffer.Shared.Add(
            statusCode is >= 400 ? "warning" : "info",
            "activation",
            $"activation step={step} attempt={attempt} status={statusCode?.ToString() ?? "n/a"} " +
            $"server_error={serverError ?? "n/a"} entitlement={entitlementState}");
    }

    /// <summary>
    /// statusCode and endpointPath are optional; a null status prints as n/a.
    /// </summary>
    public static void Sync(
        string step,
        int attempt,
        int? statusCode = null,
        string? endpointPath = null)
    {
        DiagnosticLogBuffer.Shared.Add(
            "warning",
            "sync",
            $"sync failure step={step} attempt={attempt} status={statusCode?.ToString() ?? "n/a"} " +
            $"endpoint={LogRedaction.Redact(endpointPath)}");
    }

    public static void Persist(string operation, Exception ex)
    {
        DiagnosticLogBuffer.Shared.Add(
            "error",
            "persist",
            $"persist failure operation={operation} exception_type={ex.GetType().Name} " +
            $"message={LogRedaction.Redact(ex.Message)}",
            exception: ex);
    }

    /// <summary>
    /// Null and empty are returned as is without calling Redact, so the JSON keeps them unchanged.
    /// </summary>
    private static string? Scrub(string? value) => string.IsNullOrEmpty(value) ? value : LogRedaction.Redact(value);

    private static void AppendJsonLine(string path, IDictionary<string, object?> props)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(props, JsonOptions) + "\n";
            // The lock makes the size check, rotation and append one step across threads in this
            // process, so two writers cannot both rotate or interleave lines.
            lock (FileSync)
            {
                // At 10 MiB the file moves to a ".1" backup, replacing any older one.
                if (File.Exists(path) && new FileInfo(path).Length >= 10 * 1024 * 1024)
                {
                    var backup = path + ".1";
                    File.Move(path, backup, overwrite: true);
                }
                File.AppendAllText(path, json);
            }
            // Applied after every append so a freshly created file also gets its mode restricted.
            AppPaths.TryRestrictFileMode(path);
        }
        catch
        {
            // Failure logging must never fail the user flow.
        }
    }
}
