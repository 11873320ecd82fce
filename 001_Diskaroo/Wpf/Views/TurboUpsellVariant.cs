namespace Diskaroo.Views;

/// <summary>The scanning overlay's Turbo banner: free users are offered Pro, Pro users to turn Turbo Scan on.</summary>
public enum TurboUpsellVariant
{
    Paywall,
    EnableTurbo,
}
