/*
 * Eight overall sync states; Idle is zero and so the default value.
 */
namespace NorlaTo.Services;

public enum SyncState
{
    Idle = 0,
    Syncing = 1,
    Ok = 2,
    SignedOut = 3,
    NeedsPro = 4,
    StorageFull = 5,
    ServerError = 6,
    Offline = 7,
}
