/*
 * Four verdicts on a first frame; Waiting is zero and so the default.
 */
namespace NorlaTo.Services;

public enum FirstFrameVerdict
{
    Waiting = 0,
    Drew = 1,
    Replace = 2,
    GiveUp = 3,
}
