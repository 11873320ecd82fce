/*
 * Holds the app's fixed identity strings and grouped settings for purchases, analytics, identity,
 * links, offers and updates, plus three computed properties: a three-part version from the entry
 * assembly, an alias of it, and the Linux configuration folder. Nothing is cached, so each getter
 * recomputes its value from the assembly or the environment on every read.
 */
using System.Reflection;

namespace Diskaroo;

public static class Constants
{
    public const string AppName = "Diskaroo";
    public const string BundleId = "dev.lanvabex.diskaroo";

    /// <summary>
    /// The app's A.B.C version string, derived from the entry assembly
    /// version. Reports 0.0.0 when no version is available.
    /// </summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>The same <see cref="Version"/>, under the name the Windows version's files read.</summary>
    public static string AppVersion => Version;

    /// Linux config root: $XDG_CONFIG_HOME (or the application data
    /// folder) combined with the app name.
    public static string ConfigDir
    {
        get
        {
            // A blank or whitespace-only XDG_CONFIG_HOME counts as unset; the fallback uses
            // DoNotVerify, which returns the application-data path without checking that it
            // exists, so the folder may still need creating by its caller.
            var xdg = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var root = string.IsNullOrWhiteSpace(xdg)
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify)
                : xdg;
            // For example, XDG_CONFIG_HOME=/home/u/.config gives /home/u/.config/Diskaroo.
            return System.IO.Path.Combine(root, AppName);
        }
    }

    /// <summary>
    /// Subscription-service settings; ProEntitlementIds below gathers both entitlement constants so
    /// one array can be checked instead of each id.
    /// </summary>
    public static class RevenueCat
    {
        public const string ApiKey = "YOUR_REVENUECAT_API_KEY";
        public const string ProEntitlement = "diskaroo_pro";
        public const string BundleEntitlement = "lanvabex_premium";
        public const string OfferingId = "diskaroo";
        public const int OfflineGraceHours = 72;

        /// <summary>
        /// Entitlement ids that all mean the holder has Pro.
        /// </summary>
        public static readonly string[] ProEntitlementIds = { ProEntitlement, BundleEntitlement };
    }

    public static class Analytics
    {
        public const string PostHogApiKey = "YOUR_POSTHOG_API_KEY";
        public const string PostHogHost = "https://us.i.posthog.com";
    }

    /// <summary>
    /// AppSlug is also what Program passes to the error forwarder and its file storage, so changing
    /// it moves where that service keeps its files.
    /// </summary>
    public static class Identity
    {
        public const string AppSlug = "diskaroo";
        public const string Platform = "linux";
        public const string EntitlementsUrl = "https://identity.appvendor.example/api/entitlements";
        public const string CheckoutSessionsUrl = "https://identity.appvendor.example/api/checkout/sessions";
        public const string WhoamiUrl = "https://identity.appvendor.example/api/whoami";
        public const string DiagnosticsUrl = "https://identity.appvendor.example/diagnostics";
    }

    public static class Links
    {
        public const string MarketingUrl = "https://appvendor.example/diskaroo";
        public const string PrivacyUrl = "https://appvendor.example/privacy/diskaroo";
        public const string TermsUrl = "https://appvendor.example/terms/diskaroo";
        public const string SupportUrl = "https://appvendor.example/contact?app=diskaroo&platform=linux";
        public const string RefundUrl = "https://appvendor.example/refund/diskaroo";
        public const string ManageFallbackUrl = "https://appvendor.example/account";
        public const string ReportIssueUrl = "https://appvendor.example/contact?app=diskaroo&platform=linux&topic=bug";
    }

    public static class Offers
    {
        public const string GiftOfferKey = "gift_diskaroo";
    }

    /// <summary>
    /// Update-feed settings: the base feed address, the stable and beta channel names, and the name
    /// of an environment variable that holds an override feed address.
    /// </summary>
    public static class Updates
    {
        public const string FeedBaseUrl = "https://appvendor.example/appcast/diskaroo-linux";
        public const string StableChannel = "linux";
        public const string BetaChannel = "linux-beta";

        public const string FeedOverrideEnvVar = "DISKAROO_UPDATE_FEED_URL";

        public const string InstallChannel = "velopack";
    }
}
