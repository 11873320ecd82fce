/*
 * Shows Windows toast notifications built from an XML template under one fixed app user model ID,
 * and turns a click on one back into the Activated event. SetAumid tags the process with that same
 * ID. ShowThresholdAlert and ShowBackgroundHint build the title, body and a query-string launch
 * argument and pass them to RawShow. RawShow escapes the text, builds and loads the XML, hooks
 * OnToastActivated and shows the toast. On a click, OnToastActivated parses the launch string and
 * raises Activated with the action and volume. Both show methods return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Diskaroo.Services;

/// <summary>
/// Fires toast notifications via raw WinRT and pipes user clicks back to the app.
/// </summary>
internal static class ToastNotificationService
{
    /// <summary>
    /// The same constant goes to both SetCurrentProcessExplicitAppUserModelID and
    /// CreateToastNotifier, which keeps the process ID and the notifier ID identical.
    /// </summary>
    private const string Aumid = "dev.lanvabex.diskaroo";

    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string AppID);

    /// <summary>
    /// Raised with a null sender; any exception a subscriber throws is caught and dropped in
    /// OnToastActivated.
    /// </summary>
    public static event EventHandler<ToastActivationArgs>? Activated;

    /// <summary>Call once in Main() to associate this process with the Diskaroo AUMID.</summary>
    public static void SetAumid()
    {
        // The returned HRESULT is ignored, so a failed call is as silent as a thrown one.
        try { SetCurrentProcessExplicitAppUserModelID(Aumid); }
        catch (Exception) { }
    }

    public static bool ShowThresholdAlert(string rootPath, string displayName, int percentFull, long freeBytes)
    {
        try
        {
            // Negative input clamps to 0, and GB here means 10^9 bytes. For example,
            // 12,345,678,901 bytes gives "12 GB" and 5,400,000,000 bytes gives "5.4 GB".
            var freeGb = Math.Max(0L, freeBytes) / 1e9;
            var freeText = freeGb >= 10 ? $"{freeGb:0} GB" : $"{freeGb:0.0} GB";
            var title = $"{displayName} is {percentFull}% full";
            var body = $"{freeText} left. Click to open Diskaroo.";
            // The root path is URL-encoded so an '&' or '=' inside it cannot split the pair that
            // ParseQueryString later reads back.
            var launchArgs = "action=openVolume&volume=" + WebUtility.UrlEncode(rootPath);
            // The tag includes the root path, so a second alert for the same volume replaces its
            // earlier toast instead of stacking beside it.
            return RawShow(title, body, launchArgs, "watcharoo-" + rootPath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ShowBackgroundHint()
    {
        try
        {
            const string title = "Diskaroo is still watching in the background.";
            const string body = "Right-click the tray icon to open Diskaroo or quit.";
            const string launchArgs = "action=showWindow";
            return RawShow(title, body, launchArgs, "watcharoo-background-hint");
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool RawShow(string title, string body, string launchArgs, string tag)
    {
        var safeTitle = SecurityElement(title);
        var safeBody = SecurityElement(body);
        // Launch arguments go into an XML attribute, so the '&' between pairs must be escaped to
        // &amp; or LoadXml rejects the template.
        var safeLaunch = SecurityElement(launchArgs);

        var sb = new StringBuilder();
        sb.Append("<toast launch=\"").Append(safeLaunch).Append("\" activationType=\"foreground\">");
        sb.Append("<visual><binding template=\"ToastGeneric\">");
        sb.Append("<text>").Append(safeTitle).Append("</text>");
        sb.Append("<text>").Append(safeBody).Append("</text>");
        sb.Append("</binding></visual>");
        sb.Append("</toast>");

        var xml = new XmlDocument();
        xml.LoadXml(sb.ToString());

        var toast = new ToastNotification(xml)
        {
            Tag = Truncate(tag, 64),
            Group = "watcharoo",
        };
        toast.Activated += OnToastActivated;
        // Dismissed and Failed unhook the static handler, so a finished toast no longer keeps a
        // subscription to it.
        toast.Dismissed += (_, _) => toast.Activated -= OnToastActivated;
        toast.Failed += (_, _) => toast.Activated -= OnToastActivated;

        try
        {
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(toast);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Escape XML-unsafe chars for embedding in a toast template.
    private static string SecurityElement(string? raw) =>
        string.IsNullOrEmpty(raw) ? string.Empty : System.Security.SecurityElement.Escape(raw) ?? string.Empty;

    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s.Substring(0, max));

    private static void OnToastActivated(ToastNotification sender, object args)
    {
        try
        {
            var arguments = string.Empty;
            // Any other args type leaves the arguments empty, so the action falls back to
            // "showWindow".
            if (args is ToastActivatedEventArgs activated)
            {
                arguments = activated.Arguments ?? string.Empty;
            }

            var qs = ParseQueryString(arguments);
            var action = qs.GetValueOrDefault("action", "showWindow");
            var volume = qs.GetValueOrDefault("volume", string.Empty);

            try
            {
                Activated?.Invoke(null, new ToastActivationArgs(action, volume, arguments));
            }
            catch (Exception)
            {
            }
        }
        catch (Exception)
        {
        }
    }

    private static Dictionary<string, string> ParseQueryString(string raw)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return dict;
        }

        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' or an empty key, such as "flag" or "=x", is skipped. A repeated
            // key overwrites the earlier value, and keys are matched case-insensitively.
            if (eq <= 0)
            {
                continue;
            }

            var key = WebUtility.UrlDecode(pair.Substring(0, eq));
            var value = WebUtility.UrlDecode(pair.Substring(eq + 1));
            dict[key] = value;
        }

        return dict;
    }
}
