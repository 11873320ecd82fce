/*
 * Lists update-check outcomes; UpToDate comes first, so it is the enum's default (0) value.
 */
namespace SayCopyPaste.Update;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateStaged,
    AlreadyPending,
    NotInstalled,
    Failed,
    InstallFailed,
    PendingUnknown,
}
