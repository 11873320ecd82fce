namespace Lanvabex.Updates;

/// <summary>Checks for and installs app updates (the WPF <see cref="VelopackUpdateProvider"/>).</summary>
public interface IUpdateProvider
{
    /// <summary>Whether this copy was installed by the updater, so updates (and its file registration) apply.</summary>
    bool IsInstallableSource { get; }

    /// <summary>A background check that downloads any update; true when one waits for a restart.</summary>
    Task<bool> CheckAndApplyAsync(CancellationToken ct = default);

    /// <summary>Repeats the background check while the app runs.</summary>
    void StartPeriodicChecks();

    void StopPeriodicChecks();

    /// <summary>A check the person asked for; the result is shown to them.</summary>
    Task CheckInteractiveAsync(CancellationToken ct = default);
}
