/*
 * Holds the app's shared compile-time settings: identifiers, capture timings, service endpoints,
 * storage and trial limits, Windows startup and single-instance names, and analytics values. Most
 * members are constants read directly by callers. ConfigDir is recomputed from the environment on
 * every access, while Version is resolved once when the class is first initialized. Nested classes
 * group the entitlement and identity-service values.
 */
namespace NorlaTo.Utilities;

using System.Reflection;

public static class Constants
{
    public const string AppName = "PrintScreen.ly";
    public const string BundleId = "dev.lanvabex.norlato";
    public const double ScrollCaptureIntervalMs = 200;
    public const double PreviewDurationSeconds = 3.0;
    public const int SelectionMinSize = 10;

    public const string PrivacyUrl = "https://norlato.vendor.example/privacy";
    public const string TermsUrl = "https://norlato.vendor.example/terms";
    public const string SupportUrl = "https://norlato.vendor.example/support";
    public const string DashboardUrl = "https://norlato.vendor.example";
    public const string ScreenshotsApiUrl = "https://vendor.example/api/norlato/screenshots";
    public const string StorageApiUrl = "https://vendor.example/api/norlato/storage";
    public const string ClipboardApiUrl = "https://vendor.example/api/norlato/clipboard";

    /// <summary>
    /// 2147483648 is 2^31 bytes, one more than int.MaxValue, which is why the type is long.
    /// </summary>
    public const long StorageLimitBytes = 2147483648; // 2GB

    public const string SettingsFileName = "settings.json";
    public const string AppDataFolderName = "NorlaTo";

    /// <summary>Per-user config folder: $XDG_CONFIG_HOME/NorlaTo, else ~/.config/NorlaTo.</summary>
    public static string ConfigDir => System.IO.Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
            ? xdg
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        AppDataFolderName);
    /// <summary>
    /// This is the standard Windows per-session autostart key, and a value named
    /// StartupRegistryValueName under it launches the app at sign-in.
    /// </summary>
    public const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public const string StartupRegistryValueName = "NorlaTo";

    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current logon session, so a second instance
    /// is refused only within the same session.
    /// </summary>
    public const string MutexName = @"Local\NorlaTo_SingleInstance";
    public const int OfflineGraceHours = 72;

    // Entitlements / updates
    public const string Platform = "windows";
    public const string UpdateUrl = "https://vendor.example/appcast/norlato-win/";

    // PostHog analytics.
    public const string AnalyticsApiKey = "phc_YOUR_POSTHOG_PROJECT_KEY";
    public const string AnalyticsHost = "https://us.i.posthog.com";

    // Resolved version, in priority order:
    //   1. The `AssemblyInformationalVersion` attribute.
    //   2. The `AssemblyVersion` attribute.
    //   3. A hard "not versioned" default if neither exists.
    private static string ResolveVersion()
    {
        // Reading attributes from the assembly that defines Constants yields the app's own
        // version, not the host's or a library's.
        var asm = typeof(Constants).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // For example, "1.4.2+abc1234" splits at the first '+' into at most two parts, and the
        // first part "1.4.2" is returned.
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Strip build metadata like `+abc1234` appended by SDK.
            return informational.Split('+', 2)[0];
        }
        return asm.GetName().Version?.ToString(3) ?? "0.0.0-dev";
    }

    /// <summary>
    /// This is evaluated once during static initialization, so every later read returns the same
    /// string without further reflection.
    /// </summary>
    public static readonly string Version = ResolveVersion();

    public static class EntitlementMirror
    {
        public const string PublicKey = "YOUR_REVENUECAT_PUBLIC_KEY";
        public const string ProEntitlement = "norlato_pro";
        public const string BundleEntitlement = "lanvabex_premium";
    }

    public static class Identity
    {
        public const string AppSlug = "norlato";
        public const string Platform = "windows";
        public const string EntitlementsUrl =
            "https://identity.vendor.example/api/entitlements?app=norlato";
        public const string TrialsUrl = "https://identity.vendor.example/api/trials";
        public const string AppEventsUrl = "https://identity.vendor.example/api/app-events";
    }

    public static class Trial
    {
        public const int LengthDays = 14;
    }
}
