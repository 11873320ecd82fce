/*
 * Holds the app's fixed names, service addresses, keys and limits as compile-time constants, plus
 * a few per-user paths computed on each read. The config and data folders follow the XDG
 * base-directory convention: an environment variable wins when it is set and non-empty, and
 * otherwise a folder under the user profile is used. The single-instance lock and socket go in the
 * runtime folder when it exists, and otherwise in the config folder. Version reads
 * AppVersionInfo.Display and never returns an empty string.
 */
namespace Markdly.Utilities;

public static class Constants
{
    public const string AppName = "Markdly";
    public const string AppSlug = "markdly";
    public const string BundleId = "dev.lanvabex.markdly";
    public const string IdentityBaseUrl = "https://identity.publisher.example";
    public const string EntitlementsApiUrl =
        "https://identity.publisher.example/api/entitlements?app=markdly";
    public const string AppEventsApiUrl =
        "https://identity.publisher.example/api/app-events";
    public const string AccountFallbackUrl = "https://publisher.example/account";
    public const string DeleteAccountUrl = "https://publisher.example/delete-account/markdly";
    public const string ProEntitlement = "markdly_pro";
    public const string BundleEntitlement = "lanvabex_premium";
    public const string HelpUrl = "https://publisher.example/markdly";
    public const string SupportUrl =
        "https://publisher.example/contact?app=markdly&platform=windows";
    public const string ReportIssueUrl =
        "https://publisher.example/contact?app=markdly&platform=windows&topic=bug";
    public const string PrivacyUrl = "https://publisher.example/privacy/markdly";
    public const string TermsUrl = "https://publisher.example/terms/markdly";

    public const string SettingsFileName = "settings.json";
    public const string AppDataFolderName = "Markdly";
    /// <summary>
    /// On Windows, the Local\ prefix places the named mutex in the current session's namespace, so
    /// each logged-in session gets its own single instance.
    /// </summary>
    public const string MutexName = "Local\\Markdly_SingleInstance";
    public const int OfflineGraceHours = 72;
    public const string Platform = "windows";
    public const string InstallChannel = "velopack";
    public const string UrlScheme = "markdly";
    public const string UpdateUrl = "https://publisher.example/appcast/markdly-win/";
    public const string PostHogApiKey = "YOUR_POSTHOG_API_KEY";
    /// <summary>RevenueCat public key of the entitlement memo; the placeholder leaves it off.</summary>
    public const string RevenueCatApiKey = "YOUR_REVENUECAT_API_KEY";
    public const string PostHogHost = "https://us.i.posthog.com";

    /// <summary>$XDG_CONFIG_HOME/markdly (~/.config/markdly): settings the app writes for itself.</summary>
    public static string ConfigDir => Path.Combine(XdgDir("XDG_CONFIG_HOME", ".config"), AppSlug);

    /// <summary>$XDG_DATA_HOME/markdly (~/.local/share/markdly): crash log and other kept data.</summary>
    public static string DataDir => Path.Combine(XdgDir("XDG_DATA_HOME", Path.Combine(".local", "share")), AppSlug);

    /// <summary>The single-instance lock file and socket, per user, in $XDG_RUNTIME_DIR (else the config folder).</summary>
    public static string SingleInstanceLockPath => Path.Combine(RuntimeDir, "markdly.lock");
    public static string SingleInstanceSocketPath => Path.Combine(RuntimeDir, "markdly.sock");

    /// <summary>
    /// Unlike XdgDir, this uses the variable only if the folder also exists on disk. An empty,
    /// missing or absent folder falls back to ConfigDir.
    /// </summary>
    private static string RuntimeDir =>
        Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } run && Directory.Exists(run) ? run : ConfigDir;

    /// <summary>
    /// homeRelative is combined with the user profile. For example, with XDG_DATA_HOME unset and a
    /// profile of /home/user, the data root is /home/user/.local/share.
    /// </summary>
    private static string XdgDir(string variable, string homeRelative) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), homeRelative);

    /// <summary>Display version without SignPath's source-hash metadata.</summary>
    public static string Version
    {
        get
        {
            var display = AppVersionInfo.Display;
            // An empty display string, which comes from missing or unreadable assembly metadata,
            // becomes 0.0.0 so that callers always get some version text.
            return string.IsNullOrEmpty(display) ? "0.0.0" : display;
        }
    }
}
