namespace Lanvabex.Updates;

/// <summary>The words of the update progress window.</summary>
public static class UpdateProgressText
{
    public static string Headline(string version) => $"Updating Markdly to {version}";

    /// <summary>A reported percentage kept within 0–100.</summary>
    public static int Clamp(int percent) => Math.Clamp(percent, 0, 100);

    public static string Downloading(int percent) => $"Downloading the update… {percent}%";

    /// <summary>The restart could not be asked for or open work could not be kept: the update waits.</summary>
    public static string RestartFailed(string version) => $"Markdly {version} could not be installed now. It will be installed the next time Markdly starts.";

    /// <summary>The person chose not to restart now.</summary>
    public static string InstallsNextStart(string version) => $"Markdly {version} will be installed the next time Markdly starts.";
}
