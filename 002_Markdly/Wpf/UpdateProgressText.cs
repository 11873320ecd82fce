namespace Lanvabex.Updates;

/// <summary>The words of the update progress window.</summary>
public static class UpdateProgressText
{
    public static string Headline(string version) => $"Updating Markdly to {version}";

    /// <summary>A reported percentage kept within 0–100.</summary>
    public static int Clamp(int percent) => Math.Clamp(percent, 0, 100);

    public static string Downloading(int percent) => $"Downloading the update… {percent}%";
}
