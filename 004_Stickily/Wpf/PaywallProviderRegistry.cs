namespace Stickily.Services;

/// <summary>The paywall provider the app runs on: RevenueCat's, over the account's licence service.</summary>
public static class PaywallProviderRegistry
{
    public static IPaywallProvider Create(LicenseService licenseService) => new RevenueCatPaywallProvider(licenseService);
}
