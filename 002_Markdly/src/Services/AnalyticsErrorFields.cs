using System.Diagnostics;
using System.Reflection;
using TalviDex.Diagnostics;

namespace Markdly.Services;

/// <summary>
/// Builds PostHog property dictionaries for crash and unhandled-exception tracking.
/// Never forwards raw exception messages, stack traces, or document content.
/// </summary>
public static class AnalyticsErrorFields {
    /// <summary>
    /// Maximum length of a redacted exception message.
    /// </summary>
    public const int MaxMessageLength = 200;

    /// <summary>
    /// Crash properties: source, termination flag, exception type names and the first stack frame.
    /// </summary>
    public static Dictionary<string, object> ForCrash(Exception ex, string source, bool terminating) {
        ArgumentNullException.ThrowIfNull(ex);
        // Only type names, the flags and a method name are sent. Messages, paths and line numbers
        // are never included.
        return new Dictionary<string, object> {
            ["source"] = source,
            ["terminating"] = terminating,
            ["exception_type"] = TypeName(ex),
            ["inner_exception_type"] = ex.InnerException != null ? TypeName(ex.InnerException) : "",
            ["stack_first_frame"] = FirstFrame(ex)
        };
    }

    /// <summary>Full CLR type name, e.g. System.NullReferenceException.</summary>
    public static string TypeName(Exception ex) {
        return ex.GetType().FullName ?? ex.GetType().Name;
    }

    /// <summary>Message passed through deterministic redaction, then truncated.</summary>
    public static string RedactedMessage(Exception ex) {
        ArgumentNullException.ThrowIfNull(ex);
        var redacted = LogRedaction.Redact(ex.Message);
        // Truncation happens after redaction, so the cut can't expose text that redaction would
        // have hidden. The result is at most 200 characters.
        return redacted.Length <= MaxMessageLength
            ? redacted
            : redacted[..MaxMessageLength];
    }

    /// <summary>First stack frame only: Type.Method, no file path or line number.</summary>
    public static string FirstFrame(Exception ex) {
        try {
            // File info is not requested, so the frame carries no source paths.
            var trace = new StackTrace(ex, fNeedFileInfo: false);
            MethodBase? method = trace.GetFrame(0)?.GetMethod();
            if (method == null) {
                return "";
            }
            var declaring = method.DeclaringType?.FullName;
            return string.IsNullOrEmpty(declaring) ? method.Name : $"{declaring}.{method.Name}";
        } catch {
            return "";
        }
    }
}
