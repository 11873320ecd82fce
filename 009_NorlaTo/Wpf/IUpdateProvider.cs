namespace NorlaTo.Services;

/// <summary>
/// The Windows version's update provider: quiet periodic checks, a check the user asked for, and a
/// scripted validation run that writes its result to a file. The GTK app has its own
/// <see cref="Updates.IUpdateProvider"/>.
/// </summary>
public interface IUpdateProvider
{
    void StartPeriodicChecks();
    void StopPeriodicChecks();
    Task CheckAndApplyAsync();
    Task CheckInteractiveAsync();
    Task<UpdateValidationResult> RunValidationAsync(UpdateValidationOptions options);
}
