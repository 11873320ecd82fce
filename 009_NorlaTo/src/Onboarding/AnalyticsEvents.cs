/*
 * Nine string constants naming analytics events. Each value is the lower snake_case form of its
 * field name, so SubscriptionActivated is sent as subscription_activated, and a new event should
 * follow that pattern.
 */
namespace NorlaTo.Onboarding;

public static class AnalyticsEvents
{
    public const string SubscriptionActivated = "subscription_activated";
    public const string SubscriptionRestored = "subscription_restored";
    public const string AppFirstOpened = "app_first_opened";
    public const string CheckoutStarted = "checkout_started";
    public const string CheckoutFailed = "checkout_failed";
    public const string PurchaseCompleted = "purchase_completed";
    public const string CheckoutActivationDelayed = "checkout_activation_delayed";
    public const string CheckoutActivationFailed = "checkout_activation_failed";
    public const string AccountLinked = "account_linked";
}
