/*
 * Update checks: periodic start and stop, check and apply, interactive check, and applying a
 * pending version.
 */
namespace NorlaTo.Services.Updates;

public interface IUpdateProvider
{
    void StartPeriodicChecks();
    void StopPeriodicChecks();
    Task CheckAndApplyAsync();
    Task<UpdateCheckResult> CheckInteractiveAsync();
    Task<UpdateCheckResult> ApplyPendingUpdateAsync(string expectedVersion);
}
