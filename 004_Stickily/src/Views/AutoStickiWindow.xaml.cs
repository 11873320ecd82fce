/*
 * Keeps one reusable window in step with the Auto Sticki history and the license entitlement. Both
 * service events and each window activation lead to Render, which rebuilds the whole view from
 * current state instead of patching it. Rows are built in code, and their click and delete
 * handlers call back into the service. Closing only hides the window, so the instance and its
 * event subscriptions stay alive until ForceClose sets the flag that lets OnClosing unsubscribe
 * and close for real.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Stickily.Models;
using Stickily.Services;
using Stickily.Services.Api;
using Stickily.Utilities;

namespace Stickily.Views;

/// <summary>
/// A compact utility window showing the Pro user's Auto Sticki clipboard
/// history. Clicking a row pastes it; the trash button removes it. A
/// non-Pro user sees an upgrade prompt instead of the list.
/// </summary>
public partial class AutoStickiWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AutoStickiService _autoSticki;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Called with a source tag when the upgrade button is clicked; this window opens no purchase
    /// flow itself.
    /// </summary>
    private readonly Action<string> _openPurchase;
    /// <summary>
    /// Set only by ForceClose; while it is false, OnClosing cancels the close and hides the window
    /// instead.
    /// </summary>
    private bool _forceClose;

    public AutoStickiWindow(AppSettings settings, AutoStickiService autoSticki, LicenseService licenseService, Action<string> openPurchase)
    {
        _settings = settings;
        _autoSticki = autoSticki;
        _licenseService = licenseService;
        _openPurchase = openPurchase;

        InitializeComponent();
        // These subscriptions are removed only in OnClosing after _forceClose is set, so a hidden
        // window keeps receiving events and re-rendering.
        _autoSticki.HistoryChanged += OnHistoryChanged;
        _licenseService.EntitlementChanged += OnEntitlementChanged;
        Activated += AutoStickiWindow_Activated;
        // Renders once up front so the window shows the right state even before its first
        // activation.
        Render();
    }

    private async void AutoStickiWindow_Activated(object? sender, EventArgs e)
    {
        // Refresh entitlement whenever the window is activated so a new
        // grant or revocation shows up without a restart. With a paywall
        // provider both entitlement sources are refreshed together;
        // otherwise an authenticated license is revalidated.
        var provider = App.PaywallProvider;
        if (provider != null) await provider.RefreshBothSourcesAsync();
        else if (_licenseService.IsAuthenticated) await _licenseService.ValidateAsync();
        // History is fetched only after the refresh above has settled the Pro state, so a non-Pro
        // user triggers no history request.
        if (_licenseService.IsPro) await _autoSticki.RefreshHistoryAsync();
    }

    private void OnHistoryChanged()
    {
        // Service events may arrive off the UI thread; the handler re-posts itself to the
        // dispatcher and returns, so Render only touches controls on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnHistoryChanged)); return; }
        Render();
    }

    private void OnEntitlementChanged()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnEntitlementChanged)); return; }
        Render();
    }

    /// <summary>
    /// Each call resets visibility and button states for one of three states: paywall (not Pro),
    /// empty (Pro with zero items) or list (Pro with at least one item). Calling it again is
    /// harmless apart from the analytics it sends.
    /// </summary>
    private void Render()
    {
        bool isPro = _licenseService.IsPro;

        HotkeyHintLabel.Text =
            $"Copy: {_settings.AutoStickiCopyHotKey.DisplayString()}    " +
            $"Paste: {_settings.AutoStickiPasteHotKey.DisplayString()}    " +
            $"Open: {_settings.AutoStickiOpenHotKey.DisplayString()}";

        if (!isPro)
        {
            PaywallPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            HistoryScroll.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            ClearAllButton.IsEnabled = false;
            // Fires on every Render while the user is not Pro, including renders caused by
            // activation or service events, not only when the window opens.
            Analytics.Track(AnalyticsId(), "auto_sticki_paywall_viewed",
                new Dictionary<string, object> { ["source"] = "auto_sticki_panel" });
            return;
        }

        RefreshButton.IsEnabled = true;
        ClearAllButton.IsEnabled = _autoSticki.History.Count > 0;
        PaywallPanel.Visibility = Visibility.Collapsed;

        var history = _autoSticki.History;
        if (history.Count == 0)
        {
            EmptyPanel.Visibility = Visibility.Visible;
            HistoryScroll.Visibility = Visibility.Collapsed;
            return;
        }
        EmptyPanel.Visibility = Visibility.Collapsed;
        HistoryScroll.Visibility = Visibility.Visible;

        // The list is rebuilt from scratch: old rows and their handlers are dropped, and each new
        // row captures its own item.
        HistoryList.Items.Clear();
        foreach (var item in history)
        {
            HistoryList.Items.Add(BuildRow(item));
        }
        Analytics.Track(AnalyticsId(), "auto_sticki_history_viewed",
            new Dictionary<string, object> { ["count"] = history.Count });
    }

    /// <summary>
    /// The left column holds the preview and meta text, and the right column holds the delete
    /// button. A left click anywhere on the card pastes the item.
    /// </summary>
    private UIElement BuildRow(ClipboardWireItem item)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(2, 4, 2, 4),
            Padding = new Thickness(12, 10, 8, 10),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("InkBorderBrush"),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = PreviewText(item),
            FontFamily = StickiTheme.SansFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("InkBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 44,
            TextWrapping = TextWrapping.Wrap
        });
        textStack.Children.Add(new TextBlock
        {
            Text = MetaLine(item),
            FontFamily = StickiTheme.SansFont,
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("InkSoftBrush"),
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        var deleteButton = new Button
        {
            Content = "\uE74D",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Style = (Style)Application.Current.FindResource("CreamGhostButton"),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("InkSoftBrush"),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Remove from Auto Sticki"
        };
        // Marking the click handled stops the Click routed event here. The row is not removed
        // locally; the list only changes on the next Render.
        deleteButton.Click += async (_, ev) => { ev.Handled = true; await _autoSticki.DeleteItemAsync(item.Id); };
        Grid.SetColumn(deleteButton, 1);
        grid.Children.Add(deleteButton);

        card.Child = grid;
        // The lambda captures this row's item, so the analytics content type and the pasted item
        // always match.
        card.MouseLeftButtonUp += async (_, _) =>
        {
            Analytics.Track(AnalyticsId(), "auto_sticki_item_selected",
                new Dictionary<string, object> { ["content_type"] = item.ContentType });
            await _autoSticki.PasteItemAsync(item, "panel_tap", false);
        };
        return card;
    }

    /// <summary>
    /// Content type is matched case-insensitively, so "IMAGE" and "image" both show "Image". Files
    /// fall back to "File" when the name is blank. Everything else prefers Preview, then
    /// TextContent, and shows "(empty)" for null or whitespace text.
    /// </summary>
    private static string PreviewText(ClipboardWireItem item)
    {
        if (string.Equals(item.ContentType, "image", StringComparison.OrdinalIgnoreCase)) return "Image";
        if (string.Equals(item.ContentType, "file", StringComparison.OrdinalIgnoreCase))
        {
            var filename = string.IsNullOrWhiteSpace(item.Filename) ? "File" : item.Filename;
            return filename ?? "File";
        }
        var text = item.Preview ?? item.TextContent ?? "";
        return string.IsNullOrWhiteSpace(text) ? "(empty)" : text;
    }

    /// <summary>
    /// Relative time is always present; the device label and size are added only when present,
    /// giving for example "Laptop · 5m ago · " followed by the FormatBytes text. A ByteSize of zero
    /// or less omits the size.
    /// </summary>
    private static string MetaLine(ClipboardWireItem item)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.DeviceLabel)) parts.Add(item.DeviceLabel!);
        parts.Add(RelativeTime(item.CreatedAt));
        if (item.ByteSize > 0) parts.Add(StickiStore.FormatBytes(item.ByteSize));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Elapsed time is truncated into buckets: 59 seconds gives "Just now", 90 minutes gives "1h
    /// ago", 3.9 days gives "3d ago", and 7 days or more gives the local abbreviated month and day.
    /// A future timestamp gives a negative delta and so also "Just now".
    /// </summary>
    private static string RelativeTime(long epochMs)
    {
        var when = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);
        var delta = DateTimeOffset.UtcNow - when;
        if (delta.TotalSeconds < 60) return "Just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        return when.ToLocalTime().ToString("MMM d");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await _autoSticki.RefreshHistoryAsync();
    }

    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = StickilyDialog.Confirm(this, "Clear Auto Sticki",
            "Clear your entire Auto Sticki history on all devices? Your normal clipboard and your Stickis are not affected.",
            "Clear history", "Cancel", true);
        // Returns on cancel, so nothing is sent to the service.
        if (!confirmed) return;
        await _autoSticki.ClearAllAsync("auto_sticki_panel");
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        _openPurchase("auto_sticki_paywall");
    }

    private string AnalyticsId() => _licenseService.AnalyticsId();

    /// <summary>
    /// Renders before showing so a reopened hidden window never appears with stale state, and
    /// restores a minimized window before activating it.
    /// </summary>
    public void ShowOrFocus()
    {
        Render();
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Focus();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless ForceClose set the flag, a user close becomes a Hide, so ShowOrFocus can show the
        // same instance again. On a real close, the three handlers are detached so the services
        // stop holding references to this window.
        if (!_forceClose) { e.Cancel = true; Hide(); return; }
        _autoSticki.HistoryChanged -= OnHistoryChanged;
        _licenseService.EntitlementChanged -= OnEntitlementChanged;
        Activated -= AutoStickiWindow_Activated;
        base.OnClosing(e);
    }

    /// <summary>
    /// The flag must be set before Close so that OnClosing takes the teardown path instead of
    /// hiding.
    /// </summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }
}
