/*
 * Two outcomes an activation can end with: active, or pending but recoverable.
 */
namespace NorlaTo.Onboarding;

public enum ActivationOutcome
{
    Active = 0,
    PendingRecoverable = 1,
}
