/*
 * Seven ends of an editor share, from a made link to failures or cancellation.
 */
namespace NorlaTo.Services;

public enum EditorShareResult
{
    Linked = 0,
    SyncOff = 1,
    Busy = 2,
    SaveFailed = 3,
    UploadTimedOut = 4,
    LinkFailed = 5,
    Cancelled = 6,
}
