/*
 * Six results of one poll attempt; Busy is zero and so the default.
 */
namespace NorlaTo.Services;

public enum PollOutcome
{
    Busy = 0,
    NotPolling = 1,
    Stopped = 2,
    Nothing = 3,
    Taken = 4,
    Error = 5,
}
