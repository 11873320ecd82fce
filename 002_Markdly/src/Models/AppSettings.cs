/*
 * Holds the user settings that are serialized to a JSON file, together with the account and
 * entitlement fields that are marked JsonIgnore and instead travel through AccountSessionStore.
 * Load reads the JSON or starts from defaults, repairs the device id and appearance mode, and on
 * Windows overlays the stored account session. It then saves, unless the read failed. Save writes
 * the JSON and then, on Windows, the account session, unless a flag set by Load skips that write
 * once. ComputeAccessState turns the account fields into one access state, and the lock, unlock
 * and label properties all read from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Models
{
    public class AppSettings
    {
        // ── Auth ──

        [JsonIgnore]
        public string TaldaToId { get; set; } = "";

        /// <summary>
        /// Excluded from the settings JSON; its value only comes from and goes to the account
        /// session payload.
        /// </summary>
        [JsonIgnore]
        public string AppSessionToken { get; set; } = "";

        // ── Paid entitlement ──
        // IsPro / SubscriptionActive / IsPurchased are in-memory display helpers for legacy callers.
        // Persistent truth lives in the TaldaTo shared session + cached entitlement list below.
        [JsonIgnore]
        public bool IsPro { get; set; }

        /// <summary>
        /// Replaced by an empty list when the stored session has none, so Exists in
        /// HasCachedProEntitlement never runs on null.
        /// </summary>
        [JsonIgnore]
        public List<string> ActiveEntitlements { get; set; } = new();

        /// <summary>
        /// Drives IsOfflineGracePeriodValid, which accepts an age from 0 to 72 hours measured
        /// against DateTime.UtcNow.
        /// </summary>
        [JsonIgnore]
        public DateTime? LastEntitlementValidation { get; set; }

        [JsonIgnore]
        public bool SubscriptionActive { get; set; }

        [JsonIgnore]
        public bool IsPurchased { get; set; }

        // ── Session restore ──
        public bool RestoreSession { get; set; } = true;
        public string? LastFilePath { get; set; }

        // ── Trial ──

        [JsonIgnore]
        public bool TrialActive { get; set; }

        /// <summary>
        /// Compared with DateTime.UtcNow. A non-null value with no active trial makes
        /// ComputeAccessState return TrialExpiredLocked.
        /// </summary>
        [JsonIgnore]
        public DateTime? TrialExpiresAt { get; set; }

        /// <summary>
        /// Not serialized itself; it reads and writes the OpenNewDocumentsIn string, which is the
        /// persisted form.
        /// </summary>
        [JsonIgnore]
        public NewDocumentPlacement NewDocumentPlacement
        {
            get => NewDocumentPlacements.Parse(OpenNewDocumentsIn);
            set => OpenNewDocumentsIn = NewDocumentPlacements.StoredValue(value);
        }

        // ── Recent Files ──
        public const int MaxRecentFiles = 20;
        /// <summary>
        /// Ordered newest first, capped at MaxRecentFiles by AddRecentFile, and holding at most one
        /// entry per path when compared without regard to case.
        /// </summary>
        public List<RecentFile> RecentFiles { get; set; } = new();

        // ── UI State ──
        public string ViewMode { get; set; } = "split"; // split | source | preview
        /// <summary>
        /// Persisted form of NewDocumentPlacement; it is converted through NewDocumentPlacements in
        /// both directions.
        /// </summary>
        public string OpenNewDocumentsIn { get; set; } = "tabs"; // tabs | window
        public bool ShowAiWorkspace { get; set; }
        public string? WorkspaceRootPath { get; set; }
        public int EditorFontSize { get; set; } = 14;
        public bool ScrollSync { get; set; } = true;

        // ── Appearance ──
        public string AppearanceMode { get; set; } = "Dark";
        public string SelectedTheme { get; set; } = "";
        public bool UseCustomCss { get; set; }

        // ── Editor (syntax highlighting / word wrap) ──
        public bool SyntaxHighlightEnabled { get; set; } = true;
        public bool WordWrapEnabled { get; set; } = true;
        /// <summary>Document-lite vim motions + ex commands (Wave M); off by default.</summary>
        public bool VimModeEnabled { get; set; }

        // ── MCP ──

        /// <summary>Opts the shared MCP into desktop tools that mutate or open documents.</summary>
        public bool McpWriteAccessEnabled { get; set; }

        // ── Window (the first window's size, restored at launch; 0 = not saved yet) ──
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }

        // ── Session (open tabs across windows, restored at launch) ──
        public List<SessionDocument> SessionDocuments { get; set; } = new();
        public string? SelectedSessionId { get; set; }

        // ── Workspace (page/folder browser) ──
        public List<WorkspaceFavorite> WorkspaceFavorites { get; set; } = new();

        // Agent-doc paths already surfaced to the user via the "Agent docs detected" hint, so the
        // prompt fires once per Markdly install per file rather than every launch. Absolute paths.
        public List<string> SeenAgentDocs { get; set; } = new();

        // ── Setup hand-off channel ("App installed — back to your browser") ──
        public string PendingAuthState { get; set; } = "";
        /// <summary>
        /// The pending-auth fields are cleared together by ClearPendingAuth. HasPendingAuth needs
        /// the state, nonce and verifier to be non-blank and PendingAuthStartedAt to be set.
        /// </summary>
        public string PendingAuthNonce { get; set; } = "";
        public string PendingAuthCodeVerifier { get; set; } = "";

        /// <summary>
        /// <c>"setup"</c> when a desktop Download/Try/Buy started the loopback TaldaTo
        /// grant (auto <c>status=installed</c> deep link). Empty for account-only/sign-in grants.
        /// </summary>
        public string PendingAuthIntent { get; set; } = "";

        // ── Buy checkout deep return tracking ──
        public string PendingCheckoutState { get; set; } = "";

        // ── Pay-first handoff (checkout completed, awaiting code redemption) ──
        public string PayFirstPendingClaimToken { get; set; } = "";
        /// <summary>
        /// HasPendingPayFirstPurchase looks only at the claim token; these two fields are cleared
        /// alongside it.
        /// </summary>
        public string PayFirstPendingProvisionalId { get; set; } = "";
        public string PayFirstPendingOfferSlot { get; set; } = "";

        // ── Diagnostics / device ──
        public bool DiagnosticsEnabled { get; set; } = true;
        /// <summary>
        /// Load replaces a blank value, or one without the "dev_" prefix, with "dev_" followed by a
        /// GUID's 32 hex digits.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string LastKnownVersion { get; set; } = "";

        // ── Updates ──
        // Stay on release updates until the user opts in. Beta builds now ship as regular
        // updates, so every existing install remains release-only unless it opts into beta.
        public bool BetaUpdatesEnabled { get; set; }
        public bool BetaUpdatesDecided { get; set; }
        public bool AnalyticsOptOut { get; set; }

        /// <summary>Optional raw support log for the current device.</summary>
        public bool VerboseDiagnosticsEnabled { get; set; }

        public DateTimeOffset? VerboseDiagnosticsEnabledAt { get; set; }

        public int RecentSaveFailures { get; set; }

        /// <summary>
        /// Saves only when RecordBetaUpdatesDefault returns true, so repeated calls with nothing to
        /// settle do not rewrite the file.
        /// </summary>
        public bool ResolveBetaUpdates(bool? installedIsPrerelease)
        {
            if (RecordBetaUpdatesDefault(installedIsPrerelease, out var value))
                Save();
            return value;
        }

        /// <summary>
        /// Item1 becomes the out value, Item2 and Item3 overwrite the two stored flags, and Item4
        /// is returned. Nothing is written to disk here, so a caller can settle the flags and save
        /// later.
        /// </summary>
        public bool RecordBetaUpdatesDefault(bool? installedIsPrerelease, out bool value)
        {
            var settled = UpdateChannelPolicy.Settle(BetaUpdatesEnabled, BetaUpdatesDecided, installedIsPrerelease);
            value = settled.Item1;
            BetaUpdatesEnabled = settled.Item2;
            BetaUpdatesDecided = settled.Item3;
            return settled.Item4;
        }

        // ── First-run ──
        public bool HasSeenWelcome { get; set; }
        public bool HasFiredAppFirstOpened { get; set; }
        /// <summary>The guided first run has been shown; cleared by Reset Local Data.</summary>
        public bool HasSeenOnboarding { get; set; }
        /// <summary>The account library's onboarding state was seeded from these settings once.</summary>
        public bool OnboardingV2StateSeeded { get; set; }

        private static readonly string SettingsDir = AppPaths.AppDataDirectory;
        private static readonly string SettingsPath = AppPaths.SettingsFile;
        /// <summary>
        /// Enum-valued properties are written as names rather than numbers, and the file is
        /// indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // ── Recent file helpers ──

        public void AddRecentFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Removing any match first means re-adding a known path moves it to the front instead
            // of duplicating it. Path comparison ignores case.
            RecentFiles.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, new RecentFile
            {
                Path = path,
                Name = Path.GetFileName(path),
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            // With 20 entries, adding a new path gives 21, and Take keeps the first 20, so the
            // oldest entry at the end is dropped. This assigns a new list instance.
            if (RecentFiles.Count > MaxRecentFiles)
                RecentFiles = RecentFiles.Take(MaxRecentFiles).ToList();
        }

        public void RenameRecentFile(string oldPath, string newPath, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath)) return;
            // The entry keeps its position in the list. If oldPath is not listed, nothing changes
            // and newPath is not added.
            var existing = RecentFiles.FirstOrDefault(r => string.Equals(r.Path, oldPath, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return;
            // Drops any other entry that already holds newPath, so the rename cannot leave two
            // entries for one path.
            RecentFiles.RemoveAll(r => !ReferenceEquals(r, existing)
                                       && string.Equals(r.Path, newPath, StringComparison.OrdinalIgnoreCase));
            existing.Path = newPath;
            // A blank newName falls back to the file-name part of newPath.
            existing.Name = string.IsNullOrWhiteSpace(newName) ? Path.GetFileName(newPath) : newName;
        }

        public void ClearRecentFiles()
        {
            RecentFiles.Clear();
        }

        public void RemoveRecentFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            RecentFiles.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        public void PruneRecentFiles()
        {
            // Checks the disk once per entry; entries with an empty path are removed as well,
            // since File.Exists returns false for them.
            RecentFiles.RemoveAll(r => !File.Exists(r.Path));
        }

        public static AppSettings Load()
        {
            AppSettings s;
            var readFailed = false;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A JSON literal null deserializes to null, so it also falls back to defaults.
                    s = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                }
                else
                {
                    s = new AppSettings();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure produces defaults, and readFailed stops the save
                // further down from overwriting the unreadable file.
                MarkdlyDiagnosticLog.Warn("auth", "AppSettings.Load failed; using default settings before account session restore.", ex);
                s = new AppSettings();
                readFailed = true;
            }

            if (string.IsNullOrWhiteSpace(s.DeviceId) || !s.DeviceId.StartsWith("dev_", StringComparison.Ordinal))
                s.DeviceId = "dev_" + Guid.NewGuid().ToString("N");

            // The comparison is exact and case-sensitive, so "dark" or an empty value becomes
            // "Auto", while "Light" and "Dark" are kept.
            s.AppearanceMode = s.AppearanceMode is "Light" or "Dark" ? s.AppearanceMode : "Auto";

            // Merge account + entitlement cache from the shared TaldaTo session last (S2.10).
            if (OperatingSystem.IsWindows())
            {
                // The account fields are JsonIgnore, so on Windows they come only from this
                // session store and never from the settings JSON.
                AccountSessionStore.SessionPayload session;
                AccountSessionStore.ReadOutcome outcome;
                session = AccountSessionStore.Load(out outcome);
                s.ApplyAccountSession(session);
                s._skipAccountSessionWriteOnce = outcome == AccountSessionStore.ReadOutcome.Unreadable;
            }

            // Writes back the repaired device id, the normalized appearance and the merged state;
            // the skip flag set above stops this save from writing the session store. After a failed
            // read the existing file is left untouched.
            if (!readFailed)
                s.Save();
            return s;
        }

        /// <summary>
        /// The JSON file is written before the session store. If the file write throws, the session
        /// store is not written either. Errors are logged and not rethrown.
        /// </summary>
        public void Save()
        {
            try
            {
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(this, JsonOptions);
                File.WriteAllText(SettingsPath, json);
                if (OperatingSystem.IsWindows())
                    PersistAccountSession();
            }
            catch (Exception ex)
            {
                MarkdlyDiagnosticLog.Error("auth", "AppSettings.Save failed; settings/account session state may not persist.", ex);
            }
        }

        /// <summary>
        /// When Load could not read the session file (locked/protected), skip one merge-save so we
        /// do not blank AppSession.json before Lanvabex.Auth attempts its own Load().
        /// </summary>
        [JsonIgnore]
        private bool _skipAccountSessionWriteOnce;

        /// <summary>
        /// The skip flag is consumed on use: the first call after an unreadable load returns
        /// without writing, and the next call writes normally.
        /// </summary>
        private void PersistAccountSession()
        {
            if (!OperatingSystem.IsWindows())
                return;
            if (_skipAccountSessionWriteOnce)
            {
                _skipAccountSessionWriteOnce = false;
                return;
            }

            // The ActiveEntitlements list is passed by reference into the payload, not copied.
            AccountSessionStore.Save(new AccountSessionStore.SessionPayload
            {
                TaldaToId = TaldaToId,
                AppSessionToken = AppSessionToken,
                LastEntitlementValidation = LastEntitlementValidation,
                IsPro = IsPro,
                ActiveEntitlements = ActiveEntitlements,
                SubscriptionActive = SubscriptionActive,
                IsPurchased = IsPurchased,
                TrialActive = TrialActive,
                TrialExpiresAt = TrialExpiresAt
            });
        }

        /// <summary>
        /// Overwrites every account field, including clearing values already in memory when the
        /// stored session has none.
        /// </summary>
        private void ApplyAccountSession(AccountSessionStore.SessionPayload session)
        {
            TaldaToId = session.TaldaToId;
            AppSessionToken = session.AppSessionToken;
            LastEntitlementValidation = session.LastEntitlementValidation;
            ActiveEntitlements = session.ActiveEntitlements ?? new List<string>();
            SubscriptionActive = session.SubscriptionActive;
            IsPro = session.IsPro;
            IsPurchased = session.IsPurchased;
            TrialActive = session.TrialActive;
            TrialExpiresAt = session.TrialExpiresAt;
        }

        // ── Helper methods ──

        public void ClearPendingAuth()
        {
            PendingAuthState = "";
            PendingAuthNonce = "";
            PendingAuthCodeVerifier = "";
            PendingAuthIntent = "";
            PendingAuthStartedAt = null;
            PendingAuthLoopbackPort = null;
        }

        // ── Setup hand-off ──

        public DateTime? PendingAuthStartedAt { get; set; }
        public int? PendingAuthLoopbackPort { get; set; }

        // ── Checkout Tracking ──
        public DateTime? PendingCheckoutStartedAt { get; set; }

        [JsonIgnore]
        public bool HasPendingPayFirstPurchase =>
            !string.IsNullOrWhiteSpace(PayFirstPendingClaimToken);

        public void ClearPayFirstPendingPurchase()
        {
            PayFirstPendingClaimToken = "";
            PayFirstPendingProvisionalId = "";
            PayFirstPendingOfferSlot = "";
        }

        /// <summary>
        /// The checkout state and its start time are reset together.
        /// </summary>
        public void ClearPendingCheckout()
        {
            PendingCheckoutState = "";
            PendingCheckoutStartedAt = null;
        }

        // ── Computed ──

        [JsonIgnore]
        public bool IsSignedIn => !string.IsNullOrWhiteSpace(TaldaToId)
                                  && TaldaToId.StartsWith("ba_", StringComparison.Ordinal);

        [JsonIgnore]
        public bool HasPendingAuth => !string.IsNullOrWhiteSpace(PendingAuthState)
                                      && !string.IsNullOrWhiteSpace(PendingAuthNonce)
                                      && !string.IsNullOrWhiteSpace(PendingAuthCodeVerifier)
                                      && PendingAuthStartedAt is not null;

        /// <summary>
        /// Uses the account id when signed in and the device id otherwise.
        /// </summary>
        [JsonIgnore]
        public string AnalyticsDistinctId =>
            IsSignedIn ? TaldaToId : DeviceId;

        [JsonIgnore]
        public string AuthState => IsSignedIn ? "signed_in" : "account";

        [JsonIgnore]
        public string EntitlementState
        {
            get
            {
                // Purchased, TrialActive, TrialExpiredLocked and NeedsAuth map to fixed labels;
                // Resolving and any other value map to "resolving".
                var state = ComputeAccessState();
                return state switch
                {
                    Services.AccessState.Purchased => "purchased",
                    Services.AccessState.TrialActive => "trial",
                    Services.AccessState.TrialExpiredLocked => "locked",
                    Services.AccessState.NeedsAuth => "needs_auth",
                    _ => "resolving"
                };
            }
        }

        // ── Access state ──

        [JsonIgnore]
        public bool IsUnlocked
        {
            get
            {
                var state = ComputeAccessState();
                return state is Services.AccessState.Purchased or Services.AccessState.TrialActive;
            }
        }

        [JsonIgnore]
        public bool IsLocked => ComputeAccessState() == Services.AccessState.TrialExpiredLocked;

        /// <summary>
        /// Single source of truth for write/save blocking: trial-expired, fail-closed sign-in, or resolving-after-purchase.
        /// </summary>
        [JsonIgnore]
        public bool IsHardBlocked
        {
            get
            {
                // For the five states named in this class, this is the complement of IsUnlocked:
                // only Purchased and TrialActive leave writing allowed.
                var state = ComputeAccessState();
                return state is Services.AccessState.Resolving or Services.AccessState.NeedsAuth or Services.AccessState.TrialExpiredLocked;
            }
        }

        [JsonIgnore]
        public bool IsTrialExpired
        {
            get
            {
                // No expiry means not expired. The comparison is inclusive, so at exactly the
                // expiry instant the trial counts as expired.
                if (TrialExpiresAt == null) return false;
                return DateTime.UtcNow >= TrialExpiresAt.Value;
            }
        }

        /// <summary>
        /// Checks run in a fixed order. Purchased comes first, and because IsPro alone satisfies
        /// it, a purchased Pro user reaches Purchased even while signed out. Trace: purchased, not
        /// Pro, last validated 80 hours ago, signed in, no trial and no expiry gives Resolving,
        /// which IsHardBlocked treats as blocked.
        /// </summary>
        public Services.AccessState ComputeAccessState()
        {
            if (IsPurchased && (IsPro || IsOfflineGracePeriodValid))
                return Services.AccessState.Purchased;

            if (!IsSignedIn)
                return Services.AccessState.NeedsAuth;

            if (TrialActive && !IsTrialExpired)
                return Services.AccessState.TrialActive;

            if (TrialExpiresAt != null)
                return Services.AccessState.TrialExpiredLocked;

            return Services.AccessState.Resolving;
        }

        /// <summary>
        /// Matches either entitlement name without regard to case.
        /// </summary>
        [JsonIgnore]
        public bool HasCachedProEntitlement =>
            ActiveEntitlements.Exists((entitlement) =>
                entitlement.Equals("markdly_pro", StringComparison.OrdinalIgnoreCase)
                || entitlement.Equals("lanvabex_premium", StringComparison.OrdinalIgnoreCase));

        [JsonIgnore]
        public bool IsOfflineGracePeriodValid
        {
            get
            {
                // Example: a validation 73 hours ago gives false, and one 10 hours ago gives true.
                // A stored time later than now gives a negative age, which is rejected.
                if (!IsSignedIn || !IsPurchased || !LastEntitlementValidation.HasValue) return false;
                var age = (DateTime.UtcNow - LastEntitlementValidation.Value).TotalHours;
                return age >= 0 && age <= 72;
            }
        }
    }

    public sealed class WorkspaceFavorite
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsAgentDoc { get; set; }
    }
}
