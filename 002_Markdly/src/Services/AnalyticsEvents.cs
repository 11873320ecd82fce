/*
 * Defines the app's analytics event names as string constants, grouped by area: launch and
 * subscription, first-run and purchase, activation and restore, files and export, welcome and
 * cloud documents, snippets, workspace search, encryption, appearance, copying, and in-app
 * updates. Each value is its field name in snake_case, e.g. WorkspaceSearchOpenResult becomes
 * "workspace_search_open_result".
 */
namespace Markdly.Services;

/// <summary>
/// Names of the app's own analytics events.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>
    /// These are public const fields, so the compiler copies each value into every assembly that
    /// reads it; changing a value means rebuilding those callers too.
    /// </summary>
    public const string AppRelaunched = "app_relaunched";
    public const string CheckoutStarted = "checkout_started";
    public const string CheckoutFailed = "checkout_failed";
    public const string SubscriptionActivated = "subscription_activated";
    public const string SubscriptionRestored = "subscription_restored";

    public const string AppFirstOpened = "app_first_opened";
    public const string AppUpdated = "app_updated";
    public const string PurchaseCompleted = "purchase_completed";
    public const string AccountLinked = "account_linked";

    public const string CheckoutActivationDelayed = "checkout_activation_delayed";
    public const string ActivationOverlayCancelled = "activation_overlay_cancelled";

    public const string RestoreStarted = "restore_started";
    public const string RestoreFailed = "restore_failed";

    /// <summary>
    /// Every value in the class is distinct, so no two events can be mistaken for each other by
    /// name.
    /// </summary>
    public const string LocalDataReset = "local_data_reset";
    public const string FileOpened = "file_opened";
    public const string FileSaved = "file_saved";
    public const string FileSavedAs = "file_saved_as";

    /// <summary>
    /// ExportHtml is a separate name from the general export events below it, which split an export
    /// into started, completed and failed.
    /// </summary>
    public const string ExportHtml = "export_html";
    public const string ExportStarted = "export_started";
    public const string ExportCompleted = "export_completed";
    public const string ExportFailed = "export_failed";
    public const string DocumentPrinted = "document_printed";

    public const string WelcomeDocShown = "welcome_doc_shown";
    public const string CloudDocumentAdded = "cloud_document_added";
    public const string CloudDocumentUpdated = "cloud_document_updated";

    public const string SnippetExpanded = "snippet_expanded";
    public const string SnippetsEdited = "snippets_edited";

    public const string WorkspaceSearchRun = "workspace_search_run";
    public const string WorkspaceSearchOpenResult = "workspace_search_open_result";

    public const string DocumentEncrypted = "document_encrypted";
    public const string DocumentDecrypted = "document_decrypted";

    public const string ThemeChanged = "theme_changed";
    public const string CustomCssToggled = "custom_css_toggled";
    public const string AgentWorkspaceSet = "agent_workspace_set";

    public const string CopyRichText = "copy_rich_text";
    public const string CopyHtml = "copy_html";

    // ---------- In-app updates ----------
    public const string UpdateInstalled = "update_installed";
    /// <summary>
    /// UpdateInstalled sits above with the same naming rule; all three update events share the
    /// "update" wording.
    /// </summary>
    public const string UpdateAvailable = "update_available";
    public const string BetaUpdatesSettingChanged = "beta_updates_setting_changed";
}
