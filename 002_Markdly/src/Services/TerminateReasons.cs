namespace Markdly.Services;

/// <summary>
/// The stable vocabulary of session-terminated reason values. Constants, never magic strings
/// at the call site.
/// </summary>
public static class TerminateReasons
{
    public const string Manual = "manual";

    public const string SaveFailed = "save_failed";

    public const string SyncStalled = "sync_stalled";

    public const string CrashRecovery = "crash_recovery";

    public const string ExportFailed = "export_failed";

    public const string AuthEntitlementFailed = "auth_entitlement_failed";

    public const string Unknown = "unknown";

    /// <summary>
    /// Classifies a failure's message into the vocabulary: a message mentioning "save" is
    /// <see cref="SaveFailed"/>, one mentioning "sync" is <see cref="SyncStalled"/>, anything
    /// else (or no message) is <see cref="Unknown"/>.
    /// </summary>
    public static string FromFailureMessage(string? message)
    {
        // Null, empty or whitespace messages map to Unknown.
        if (string.IsNullOrWhiteSpace(message)) return Unknown;
        var lower = message.ToLowerInvariant();
        // Matching is substring based and checks "save" first, so a message containing both words
        // is SaveFailed. Example: "autosave" also matches.
        if (lower.Contains("save")) return SaveFailed;
        if (lower.Contains("sync")) return SyncStalled;
        return Unknown;
    }
}
