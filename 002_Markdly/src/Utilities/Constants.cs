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

    /// <summary>
    /// Joined with the app data directory by AppPaths.SettingsFile.
    /// </summary>
    public const string SettingsFileName = "settings.json";
    public const string AppDataFolderName = "Markdly";
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session.
    /// </summary>
    public const string MutexName = "Local\\Markdly_SingleInstance";
    /// <summary>
    /// Counted in hours: 72 hours is three days.
    /// </summary>
    public const int OfflineGraceHours = 72;
    public const string Platform = "windows";
    public const string InstallChannel = "velopack";
    public const string UrlScheme = "markdly";
    public const string UpdateUrl = "https://publisher.example/appcast/markdly-win/";
    public const string PostHogApiKey = "YOUR_POSTHOG_API_KEY";
    public const string PostHogHost = "https://us.i.posthog.com";

    /// <summary>Display version without SignPath's source-hash metadata.</summary>
    public static string Version
    {
        get
        {
            var display = AppVersionInfo.Display;
            return string.IsNullOrEmpty(display) ? "0.0.0" : display;
        }
    }
}
