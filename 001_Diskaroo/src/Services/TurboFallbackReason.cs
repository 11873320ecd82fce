namespace Diskaroo.Services;

/// <summary>Why a scan that could have been parallel was not.</summary>
public enum TurboFallbackReason
{
    None,
    /// <summary>Turbo is switched on but the account has no Pro access.</summary>
    Tier,
    /// <summary>The volume is on a spinning disk, where parallel reads only add seeks.</summary>
    RotationalDisk,
}
