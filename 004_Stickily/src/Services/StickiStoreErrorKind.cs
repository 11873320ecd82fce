namespace Stickily.Services;

/// <summary>Why the sticki store refused an operation.</summary>
public enum StickiStoreErrorKind
{
    /// <summary>
    /// Each kind names one reason the store refused.
    /// </summary>
    NotFound,
    StickiLimitReached,
    FileTooLarge,
    StorageQuotaExceeded,
}
