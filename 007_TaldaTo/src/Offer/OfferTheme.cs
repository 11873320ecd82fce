namespace TaldaTo.Offer;

/// <summary>How an app's onboarding and money screens are dressed: its accent colour ("#RRGGBB").</summary>
public sealed record OfferTheme(string AppSlug, string Accent)
{
    /// <summary>The accents the apps' own UI classes declare (DiskarooUi, MarkdlyUi, StickilyUi, SayCopyPaste's
    /// onboarding, NorlaTo's coral).</summary>
    private static readonly Dictionary<string, string> Accents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["diskaroo"] = "#06B6D4",
        ["markdly"] = "#268559",
        ["stickily"] = "#FFD93D",
        ["saycopypaste"] = "#0EA5E9",
        ["norlato"] = "#FF6B6B",
    };

    /// <summary>The family's muted grey, for a screen drawn before its app is known.</summary>
    private const string NeutralAccent = "#6B6B70";

    public static OfferTheme For(string appSlug)
        => new(appSlug ?? "", Accents.GetValueOrDefault(appSlug ?? "", NeutralAccent));
}
