namespace Stickily.Services;

/// <summary>Checks for and installs app updates.</summary>
public interface IUpdateProvider
{
    /// <summary>Background checks while the app runs; stopped at quit.</summary>
    void StartPeriodicChecks();
    void StopPeriodicChecks();

    /// <summary>A quiet check that stages and applies an update when one is found.</summary>
    Task CheckAndApplyAsync();

    /// <summary>A check the person asked for; the result is shown to them.</summary>
    Task<UpdateCheckResult> CheckInteractiveAsync();
}
