namespace Lanvabex.Updates;

using System;

/// <summary>
/// The answer to the "restart to install" question.
/// </summary>
public enum RestartAnswer
{
    /// <summary>The user accepted, or nothing was asked.</summary>
    Restart,

    /// <summary>The user declined.</summary>
    Declined,

    /// <summary>
    /// The question could not be asked because its confirmation threw. The restart is held, and the
    /// downloaded update waits for a later start.
    /// </summary>
    Failed
}

/// <summary>
/// Owns the "restart to install" question. Velopack's restart ends the process, so the
/// restart goes ahead only when the question is answered yes and open work has been kept.
/// </summary>
public static class UpdateRestartGate
{
    /// <summary>
    /// Asks the user whether to restart now. Returning false declines; when unset, nothing is
    /// asked and the restart goes ahead.
    /// </summary>
    public static Func<bool>? Confirm { get; set; }

    /// <summary>
    /// Run after the question was answered yes and before the restart, so open work is kept.
    /// A throw holds the restart.
    /// </summary>
    public static Action? KeepUnsavedWork { get; set; }

    /// <summary>The exception behind the most recent failed call, or null when the last call did not fail.</summary>
    public static Exception? LastFailure { get; private set; }

    /// <summary>
    /// Null from the confirmation counts as yes, not as a decline, because only an explicit false
    /// declines. A throw is reported as Failed so the caller holds the restart rather than treating
    /// it as yes.
    /// </summary>
    public static RestartAnswer Ask()
    {
        // Cleared first so a failure recorded by an earlier call is never read as the cause of
        // this one.
        LastFailure = null;
        try
        {
            return Confirm?.Invoke() == false ? RestartAnswer.Declined : RestartAnswer.Restart;
        }
        catch (Exception ex)
        {
            LastFailure = ex;
            return RestartAnswer.Failed;
        }
    }

    /// <summary>False when keeping open work threw, which the caller
    /// treats as a reason to hold the restart.</summary>
    public static bool TryKeepUnsavedWork()
    {
        // Cleared here too, since Ask and this method share LastFailure and the caller reads it
        // right after a false return.
        LastFailure = null;
        try
        {
            // When no callback is set there is nothing to keep, and the restart may proceed.
            KeepUnsavedWork?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            LastFailure = ex;
            return false;
        }
    }
}
