namespace SayCopyPaste;

public static class Constants
{
    public const string AppName = "SayCopyPaste";
    public const string BundleId = "dev.lanvabex.saycopypaste";
    public const string InstallChannel = "velopack";

    public static string Version
    {
        get
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return assembly is null ? "0.0.0" : $"{assembly.Major}.{assembly.Minor}.{assembly.Build}";
        }
    }

    /// <summary>
    /// XDG_CONFIG_HOME wins only when non-blank; a whitespace-only value falls back to
    /// ApplicationData. With XDG_CONFIG_HOME=/x the result is /x/SayCopyPaste.
    /// </summary>
    public static string ConfigDir =>
        Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is var x && !string.IsNullOrWhiteSpace(x)
                ? x
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            AppName);

    /// <summary>
    /// With XDG_STATE_HOME unset or blank, logs go to ~/.local/state/SayCopyPaste/logs.
    /// </summary>
    public static string LogDir =>
        Path.Combine(
            Environment.GetEnvironmentVariable("XDG_STATE_HOME") is var s && !string.IsNullOrWhiteSpace(s)
                ? s
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state"),
            AppName,
            "logs");

    /// <summary>The LANVABEX_SERVER_URL setting (no trailing slash) when set, else the code's own base URL.</summary>
    public static string ServerUrl(string fallback) =>
        Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } url ? url.TrimEnd('/') : fallback;

    public static class RevenueCat
    {
        public const string ApiKey = "REVENUECAT_API_KEY";
        /// <summary>Entitlement ids that grant SayCopyPaste Pro access.</summary>
        public static readonly string[] ProEntitlementIds = { "saycopypaste_pro", "lanvabex_premium" };
    }

    /// <summary>
    /// PostHog analytics. The project key is a public client-side key.
    /// </summary>
    public static class Analytics
    {
        public const string PostHogApiKey = "POSTHOG_PROJECT_KEY";
        public const string PostHogHost = "https://us.i.posthog.com";
    }

    /// <summary>
    /// Audio recording constants. WAV PCM format consumed by the cloud transcription
    /// (RIFF/WAVE, mono, 16 kHz, s16le). <see cref="MinimumHoldSeconds"/>
    /// gates accidental taps so the transcription isn't wasted on a key accidentally bumped.
    /// </summary>
    public static class Audio
    {
        public const int SampleRate = 16000;
        public const int Channels = 1;
        public const int BitsPerSample = 16;
        /// <summary>
        /// At 16 kHz mono 16-bit, 0.2 s is 3,200 samples, or 6,400 bytes of PCM.
        /// </summary>
        public const double MinimumHoldSeconds = 0.2;
    }

    /// <summary>
    /// SayCopyPaste v2 — Central Auth + commercial surfaces.
    /// </summary>
    public static class Identity
    {
        public const string AppSlug = "saycopypaste";
        public const string Platform = "linux";
        /// <summary>LANVABEX_SERVER_URL, when set, replaces the account service's base URL.</summary>
        public static readonly string BaseUrl = ServerUrl("https://identity.publisher.example");
        public static readonly string EntitlementsUrl = BaseUrl + "/api/entitlements";
        public static readonly string CheckoutSessionsUrl = BaseUrl + "/api/checkout/sessions";
        public static readonly string WhoamiUrl = BaseUrl + "/api/whoami";
        public static readonly string DiagnosticsUrl = BaseUrl + "/diagnostics";
    }

    public static class Server
    {
        public static readonly string TranscribeUrl = ServerUrl("https://publisher.example") + "/api/saycopypaste/transcribe";
        public static readonly string DictationsUrl = ServerUrl("https://publisher.example") + "/api/saycopypaste/dictations";
        /// <summary>
        /// 25 MiB is 26,214,400 bytes; at 32,000 bytes per second of the Audio format that is about
        /// 819 seconds of audio, less the WAV header.
        /// </summary>
        public const int MaxUploadBytes = 25 * 1024 * 1024;
    }

    public static class Subscription
    {
        public const string PurchaseUrl = "https://publisher.example/saycopypaste#pricing";
        public const string PrivacyUrl = "https://publisher.example/privacy/saycopypaste";
        public const string TermsUrl = "https://publisher.example/terms/saycopypaste";
        public const string SupportUrl = "https://publisher.example/contact?app=saycopypaste";
        public const string RefundUrl = "https://publisher.example/refund/saycopypaste";
        public const string ManageFallbackUrl = "https://publisher.example/account";
    }

    public static class Updates
    {
        /// <summary>
        /// Velopack appcast feed root. Public-read.
        /// </summary>
        public const string FeedBaseUrl = "https://publisher.example/appcast/saycopypaste-linux/";
        public const string StableChannel = "linux";
        /// <summary>Beta feed channel.</summary>
        public const string BetaChannel = "linux-beta";
        public const string FeedOverrideEnvVar = "SAYCOPYPASTE_UPDATE_FEED_URL";
    }
}
