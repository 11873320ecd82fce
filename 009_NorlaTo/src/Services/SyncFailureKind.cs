/*
 * Kinds of sync failure; None, which is zero, means no failure.
 */
namespace NorlaTo.Services;

public enum SyncFailureKind
{
    None = 0,
    Transient = 1,
    Auth = 2,
    StorageFull = 3,
    Permanent = 4,
}
