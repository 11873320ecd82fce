namespace Lanvabex.Updates;

/// <summary>Checks for and installs app updates (the WPF <see cref="VelopackUpdateProvider"/>).</summary>
public interface IUpdateProvider
{
    /// <summary>A check the person asked for; the result is shown to them.</summary>
    Task CheckInteractiveAsync(CancellationToken ct = default);
}
