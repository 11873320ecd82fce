/*
 * Stall and resume events, paired, for the main loop and for input.
 */
namespace NorlaTo.Services;

public enum WatchdogEvent
{
    LoopStalled = 0,
    LoopResumed = 1,
    InputStalled = 2,
    InputResumed = 3,
}
