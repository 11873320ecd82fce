using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaTo.Utilities;

namespace NorlaTo.Onboarding;

/// <summary>
/// Small local file that survives app restart for the purchase-then-fail case.
///
/// <para>This must not share settings.json: an onboarding milestone is not a preference, and
/// wiping either should not wipe the other.</para>
///
/// <para>The claim token, the provisional id and the offer slot are kept together so the
/// purchase the user chose can be picked up again after a restart.</para>
/// </summary>
public sealed class PayFirstOnboardingState
{
    /// <summary>
    /// Null pending fields are left out of the file entirely, so a cleared purchase writes an
    /// almost empty object rather than explicit nulls.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Kept apart from settings.json under the same config directory, so deleting one file leaves
    /// the other intact.
    /// </summary>
    static string StatePath => Path.Combine(Constants.ConfigDir, "onboarding-state.json");

    /// Null when nothing is pending; otherwise the claim token of the purchase awaiting completion.
    public string? PendingClaimToken { get; set; }
    /// <summary>
    /// Saved, cleared and reloaded together with the claim token; nothing here reads it on its own.
    /// </summary>
    public string? PendingProvisionalId { get; set; }
    /// Carried alongside the token rather than re-read from what was being previewed when the
    /// purchase began — a different offer could be on screen by the time the server answers.
    public string? PendingOfferSlot { get; set; }

    /// <summary>
    /// Derived from the token, so it is never written to the file and cannot disagree with it after
    /// a reload.
    /// </summary>
    [JsonIgnore]
    public bool HasPendingPurchase => !string.IsNullOrEmpty(PendingClaimToken);

    public static PayFirstOnboardingState Load()
    {
        try
        {
            // A missing file is the normal first-run case and yields an empty state, same as a
            // corrupt one.
            if (File.Exists(StatePath))
            {
                var state = JsonSerializer.Deserialize<PayFirstOnboardingState>(File.ReadAllText(StatePath), JsonOptions);
                // A file holding the JSON literal null deserializes to null, which falls through
                // to a fresh state.
                if (state != null)
                {
                    return state;
                }
            }
        }
        catch
        {
            // An unreadable file is treated as nothing pending.
        }
        return new PayFirstOnboardingState();
    }

    public void Save()
    {
        try
        {
            // Creating the directory first lets the first save succeed on a machine that has never
            // stored config.
            Directory.CreateDirectory(Constants.ConfigDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch
        {
            // Losing a pending milestone is no worse than not having one.
        }
    }

    /// <summary>
    /// All three fields are dropped together, so a later restart can never resume with a token
    /// paired to a stale offer slot.
    /// </summary>
    public void ClearPendingPurchase()
    {
        PendingClaimToken = null;
        PendingProvisionalId = null;
        PendingOfferSlot = null;
        // Persisted immediately so a crash right after completion does not bring the purchase back
        // as pending.
        Save();
    }
}
