using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Markdly.Services.PayFirst;

/// <summary>
/// Persisted buy-before-you-sign-in onboarding state, kept in the config
/// directory with owner-only permissions where supported.
/// </summary>
public sealed class PayFirstOnboardingState
{
    private static string FilePath =>
        Path.Combine(Utilities.Constants.ConfigDir, "payfirst-onboarding.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Claim token for a purchase that completed pre-account, persisted
    /// so activation can resume after a restart.</summary>
    public string? PendingClaimToken { get; set; }

    /// <summary>Provisional id paired with PendingClaimToken.</summary>
    public string? PendingProvisionalId { get; set; }

    /// <summary>Canonical catalog slot of the pending purchase: "onetime",
    /// "premium_annual", or "premium_lifetime".</summary>
    public string? PendingOfferSlot { get; set; }

    /// <summary>
    /// Excluded from JSON so the derived flag is never persisted and always follows
    /// PendingClaimToken.
    /// </summary>
    [JsonIgnore]
    public bool HasPendingPurchase => !string.IsNullOrEmpty(PendingClaimToken);

    /// <summary>Loads the persisted state or returns a fresh empty one. Never throws.</summary>
    public static PayFirstOnboardingState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var state = JsonSerializer.Deserialize<PayFirstOnboardingState>(json, JsonOptions);
                // A file holding JSON null deserializes to null and falls through to a fresh
                // state.
                if (state != null)
                {
                    return state;
                }
            }
        }
        catch
        {
            // Corrupt/unreadable state is treated as absent.
        }

        return new PayFirstOnboardingState();
    }

    /// <summary>Persists the state; best-effort (a failure only costs resume-after-restart).</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Utilities.Constants.ConfigDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(FilePath, json);
            // Permissions are narrowed after the write, so the file briefly has default
            // permissions; a failure there is ignored.
            TryRestrict0600(FilePath);
        }
        catch
        {
        }
    }

    /// <summary>Clears the pending purchase fields and saves.</summary>
    public void ClearPendingPurchase()
    {
        PendingClaimToken = null;
        PendingProvisionalId = null;
        PendingOfferSlot = null;
        // Fields are cleared in memory first, so a failed save still leaves this instance with no
        // pending purchase.
        Save();
    }

    /// <summary>Removes the persisted state file entirely.</summary>
    public static void Delete()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
        }
    }

    private static void TryRestrict0600(string path)
    {
        // SetUnixFileMode is only attempted on Linux and macOS.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }
}
