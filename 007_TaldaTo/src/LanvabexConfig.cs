namespace TaldaTo;

/// <summary>Which app this is and which account service it talks to.</summary>
public sealed record LanvabexConfig(string AppSlug, string Version, string LibVersion, Uri BaseUrl)
{
    /// <summary>The account service's own host.</summary>
    public const string ProductionHost = "https://identity.example";

    /// <summary>The environment setting that points the service at another host.</summary>
    public const string ServerUrlVariable = "LANVABEX_SERVER_URL";

    /// <summary>Opens a URL in the browser; the default hands it to the desktop's opener (xdg-open).</summary>
    public Func<Uri, bool> OpenUrl { get; init; } = DesktopOpen;

    public static LanvabexConfig Production(string consumerSlug, string consumerAppVersion, string libVersion)
        => new(consumerSlug, consumerAppVersion, libVersion, ServerBase(ProductionHost));

    /// <summary><see cref="ServerUrlVariable"/> when set, else <paramref name="codeDefault"/>.</summary>
    public static Uri ServerBase(string codeDefault)
        => new(Environment.GetEnvironmentVariable(ServerUrlVariable) is { Length: > 0 } url ? url : codeDefault);

    private static bool DesktopOpen(Uri url)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return process is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
