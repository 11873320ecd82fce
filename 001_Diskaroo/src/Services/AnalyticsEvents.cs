/*
 * Defines the snake_case event name strings used for analytics, covering app launch and updates,
 * subscriptions and checkout, account linking, scans, and file actions.
 */
using TaldaTo;

namespace Diskaroo.Services;

/// <summary>
/// Diskaroo's stable analytics event names.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>
    /// Each value is a compile-time constant that callers embed as a literal, so editing a string
    /// changes what newly recorded events are named.
    /// </summary>
    public const string AppRelaunched = "app_relaunched";
    public const string SubscriptionActivated = "subscription_activated";
    public const string SubscriptionRestored = "subscription_restored";
    public const string AppFirstOpened = "app_first_opened";
    public const string AppUpdated = "app_updated";
    public const string CheckoutStarted = "checkout_started";
    public const string CheckoutFailed = "checkout_failed";
    public const string PurchaseCompleted = "purchase_completed";
    public const string CheckoutActivationDelayed = "checkout_activation_delayed";
    public const string AccountLinked = "account_linked";
    public const string UpdateInstalled = "update_installed";
    public const string UpdateAvailable = "update_available";
    public const string ScanStarted = "scan_started";
    public const string ScanCompleted = "scan_completed";
    public const string ScanCancelled = "scan_cancelled";
    public const string ScanFailed = "scan_failed";
    public const string CollectorItemAdded = "collector_item_added";
    public const string FilesTrashedBulk = "files_trashed_bulk";
    public const string DrillIn = "drill_in";
    public const string ViewModeChanged = "view_mode_changed";
}
