namespace TaldaTo.Offer;

using TaldaTo.Internal;
using System.Text.Json;

/// <summary>SiteApi.offer.Limits。入力欄の上限はサーバが拒みはしないので、宣言超過を表示で止める。</summary>
public static class OfferLimits
{
    /// <summary>
    /// These are const, so their values are copied into calling assemblies at compile time;
    /// changing a limit needs those rebuilt. Nothing here enforces them.
    /// </summary>
    public const int Tagline = 60, Bullet = 120, Bullets = 6, Cta = 40, Badge = 24,
        BonusHeadline = 120, CardNudge = 120,
        Headline = 80, Body = 240, Label = 40, Tag = 24,
        Back = 24, Close = 24, SignedInAs = 48, UseAnotherAccount = 40,
        SyncPurchases = 24, Terms = 16, Privacy = 16, SignOut = 16, Quit = 16,
        Diagnostic = 40, Footnote = 240;
    /// <summary>サービス名カードの見出し。</summary>
    public const int Title = 28;
    public const int Descriptor = 20;
    /// <summary>サービス名カードの注目シール文字。</summary>
    public const int BonusTag = 16;
    /// <summary>サービス名カードの中央の強調文。</summary>
    public const int BonusEmphasis = 120;
    public const int BonusDetail = 40, BonusMore = 24, BonusValue = 24, BonusFooter = 80;
    public const int PriceUnit = 40, PriceSub = 120;
    /// <summary>サービス名カードの優待欄に並べられるアプリ数の範囲。</summary>
    public const int BonusAppsMin = 1, BonusAppsMax = 3;
    /// <summary>アプリ価値量の範囲。</summary>
    public const int ValueAmountMin = 1, ValueAmountMax = 9999;
}

/// <summary>
/// One offerCode request's caller-facing verdict (caller-completion §5). Distinct from every
/// other outcome so no caller conflates a complete claim with a partial or non-fetch. Granted
/// and AlreadyOwned are BOTH the server-confirmed owned state ⇒ the paywall clears.
/// </summary>
public enum OfferClaimOutcome
{
    /// <summary>
    /// Granted is 0, so an unset outcome reads as a successful grant; always assign it explicitly.
    /// </summary>
    Granted,
    AlreadyOwned,
    NotSelfClaimable,
    InvalidOffer,
    Unauthenticated,
    Unavailable,
}

public static class LanvabexSelfClaimableOffer
{
    /// <summary>
    /// Also const, so callers hold a compiled-in copy of this string.
    /// </summary>
    public const string DiskarooGift = "gift_diskaroo";
}
