using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Models;

/// <summary>
/// Persists the account state for the current Windows user, protected with DPAPI.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AccountSessionStore
{
    private static readonly string SettingsDir = AppPaths.AppDataDirectory;
    private static readonly string SessionPath = AppPaths.AccountSessionFile;
    /// <summary>
    /// The fixed entropy must stay the same between Save and Load; changing it makes every stored
    /// session fail to decrypt and read as Unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "dev.lanvabex.markdly.account-session.v3");

    /// <summary>
    /// Why a load stopped short of the stored state. The payload can look
    /// exactly like a session that never existed, so the caller is the only
    /// place that can tell "keep waiting" from "account is gone": only the
    /// account service's word may turn the second into the first.
    /// </summary>
    public enum ReadOutcome
    {
        /// <summary>The file was there and yielded what it holds; a missing file is this too.</summary>
        Answered,

        /// <summary>
        /// The file exists but would not be read: ACLs, a sync or AV handle,
        /// a half-written or corrupt payload. Ordinary I/O on an ordinary
        /// account can do this, and none of it means the account is gone.
        /// </summary>
        Unreadable,
    }

    public static SessionPayload Load(out ReadOutcome outcome)
    {
        // Starts as Answered so a missing file and a clean read report the same outcome.
        outcome = ReadOutcome.Answered;
        try
        {
            if (!File.Exists(SessionPath))
            {
                // No file is an answer, an empty session, not a failure.
                return new SessionPayload();
            }

            // CurrentUser scope means only this Windows user can decrypt; under another user's
            // profile this throws and lands in the catch.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            // A JSON null yields an empty session reported as Answered.
            return JsonSerializer.Deserialize<SessionPayload>(json) ?? new SessionPayload();
        }
        catch (Exception ex)
        {
            // A corrupt store must not take the app down.
            MarkdlyDiagnosticLog.Warn("auth", "This PC's copy of the account state could not be read; keeping the file and waiting for the account service.", ex);
            // The file is left in place so a later load can read it once the fault clears; the
            // empty payload goes with Unreadable so the caller does not take it as signed out.
            outcome = ReadOutcome.Unreadable;
            return new SessionPayload();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so a caller cannot tell whether the session reached disk.
    /// </summary>
    public static void Save(SessionPayload payload)
    {
        try
        {
            if (!Directory.Exists(SettingsDir))
            {
                Directory.CreateDirectory(SettingsDir);
            }

            var json = JsonSerializer.Serialize(payload);
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            // The whole file is rewritten in one call; a crash in the middle can leave a partial
            // file, which Load reports as Unreadable.
            File.WriteAllBytes(SessionPath, enc);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Error("auth", "AccountSessionStore.Save failed; session not persisted.", ex);
        }
    }

    /// <summary>
    /// Durable projection of the account fields.
    /// </summary>
    public sealed class SessionPayload
    {
        /// <summary>
        /// Defaults are empty rather than null, so a payload missing these keys still deserializes
        /// to usable values.
        /// </summary>
        public string TaldaToId { get; set; } = "";
        public string AppSessionToken { get; set; } = "";
        public bool IsPro { get; set; }
        public bool SubscriptionActive { get; set; }
        public bool IsPurchased { get; set; }
        public bool TrialActive { get; set; }
        public DateTime? TrialExpiresAt { get; set; }
        public List<string> ActiveEntitlements { get; set; } = new();
        public DateTime? LastEntitlementValidation { get; set; }
    }
}
