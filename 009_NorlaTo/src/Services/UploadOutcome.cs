/*
 * Six upload results: success, four failure kinds, or skipped.
 */
namespace NorlaTo.Services;

public enum UploadOutcome
{
    Success = 0,
    TransientFailure = 1,
    StorageFull = 2,
    AuthFailure = 3,
    PermanentFailure = 4,
    Skipped = 5,
}
