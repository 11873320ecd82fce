namespace Markdly.Services;

/// <summary>Which external identity provider a sign-in comes from.</summary>
public enum AuthProvider
{
    /// <summary>
    /// Members number 0, 1, 2 in order; add new providers at the end, since inserting or reordering
    /// renumbers every later member.
    /// </summary>
    Apple,
    Google,
    Email,
}

/// <summary>
/// The reasons behind diagnostic log entries, one vocabulary on all platforms,
/// so a report says what occurred rather than leaving support to infer it.
/// </summary>
public static class DiagnosticReasons
{
    /// <summary>The app did not shut down cleanly and its autosave store was found.</summary>
    public const string CrashRecovery = "crash_recovery";

    /// <summary>A document could not be exported in the chosen format.</summary>
    public const string ExportFailed = "export_failed";

    /// <summary>Sign-in, or reading the account back afterwards, failed.</summary>
    public const string AuthEntitlementFailed = "auth_entitlement_failed";
}
