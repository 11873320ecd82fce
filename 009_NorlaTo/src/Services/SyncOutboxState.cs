/*
 * Four states of an item in the sync outbox, with Pending as zero.
 */
namespace NorlaTo.Services;

public enum SyncOutboxState
{
    Pending = 0,
    Uploading = 1,
    Done = 2,
    Failed = 3,
}
