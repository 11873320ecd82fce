/*
 * Whether to take something: Take, which is zero, or one of four reasons not to.
 */
namespace NorlaTo.Services;

public enum TakeDecision
{
    Take = 0,
    NothingWaiting = 1,
    NotFromAPhone = 2,
    NoTimestamp = 3,
    AlreadyHandled = 4,
}
