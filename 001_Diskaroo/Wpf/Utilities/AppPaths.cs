namespace Diskaroo.Utilities;

/// <summary>Well-known folders the sidebar offers.</summary>
public static class AppPaths
{
    /// <summary>The Downloads folder under the user's profile, or "" when there is no profile (as the GTK scan page builds it).</summary>
    public static string GetDownloadsDirectoryOrEmpty()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "Downloads");
    }
}
