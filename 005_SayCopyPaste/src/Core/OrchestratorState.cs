/*
 * Declares the orchestrator's five states; none has an explicit value, so Idle is the enum's
 * default (0).
 */
namespace SayCopyPaste.Core;

public enum OrchestratorState
{
    Idle,
    Recording,
    Transcribing,
    Completed,
    Failed,
}
