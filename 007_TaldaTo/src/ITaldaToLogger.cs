namespace TaldaTo;

/// <summary>Where the library's own log lines go; the app hands one to <see cref="TaldaToManager.CreateAsync"/>.</summary>
public interface ITaldaToLogger
{
    void Log(LanvabexLogLevel level, string message);
}
