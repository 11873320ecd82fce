namespace TaldaTo.Offer;

using System.Text.Json;

public enum OfferCardSection { Tagline, Price, Bullets, Extra }
public enum OfferSlot { Hook, Gso, FrontLtv }
public enum OfferProductKind { Subscription, OneTime }
/// <summary>
/// Unlike OfferIntroKind, this carries None for a product with no introductory period.
/// </summary>
public enum OfferProductIntro { Free, Paid, None }

/// <summary>
/// Default is declared last, so a zero-initialised value is Ghost, not Default.
/// </summary>
public enum OfferCtaVariant { Ghost, Loud, Default }
/// <summary>Default (the app accent as the host paints it) comes last, so the declared values keep theirs.</summary>
public enum OfferInkRole { Accent, AccentStrong, Cyan, Default }
public enum OfferPriceEmphasis { Trial, Billed }

public enum OfferPurchaseFailure { StoreError, NotAvailable }

public enum AppValueType { Rva, Iva }
public enum OfferIntroKind { Free, Paid }
public enum OfferIntroUnit { Day, Week, Month, Year }
public enum OfferBillingPeriod { Month, Year }
public enum OfferTextEmphasis { Normal, Cyan, Accent }
public enum OfferLayoutMode { Auto, Stack }
/// <summary>
/// Always is 0, so an unset value shows the bonus.
/// </summary>
public enum OfferBonusShow { Always, Wide, Never }
public enum OfferBonusStyle { Rows, Icons }
public enum OfferWindowStep { SignIn, Offer, Welcome, Chooser, Experience }

/// <summary>
/// 購入で付与される権利 (spec §2-1)。
/// </summary>
public enum OfferProductGrant { AppPro, Premium }

/// <summary>
/// 購入商品の課金単位 (spec §2-2)。
/// </summary>
public enum OfferProductPlan { Monthly, Annual, Lifetime, OneTime }
