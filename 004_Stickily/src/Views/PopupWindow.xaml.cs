/*
 * Shows the user's stickis as a list of paper-colored cards in a popup that sits near the tray,
 * and hides the popup when it loses focus. The constructor keeps the services and host callbacks,
 * subscribes RefreshFromStore to store and entitlement changes, and builds the list at once.
 * RefreshFromStore moves itself onto the UI thread, rebuilds every card from the store, drops a
 * stale selection and updates the storage footer. Clicking a card toggles _selectedStickiId and
 * triggers a rebuild. Deleting goes through a confirm overlay that holds the pending id.
 * Activation runs a rate-limited entitlement revalidation, and OnClosed undoes the subscriptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using MediaBrushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;

namespace Stickily.Views;

public partial class PopupWindow : Window
{
    readonly AppSettings _settings;
    readonly StickiStore _store;
    readonly LicenseService _licenseService;
    readonly SyncService _syncService;
    /// <summary>
    /// Callbacks supplied by the host. This window only invokes them, from buttons and the limit
    /// dialog.
    /// </summary>
    readonly Action _openPurchase;
    readonly Action _showSettings;
    readonly Action _openSignIn;
    readonly Action _openAutoSticki;
    /// <summary>
    /// Id of the single open card, or null when every card is collapsed. BuildCard compares each
    /// sticki against it on every rebuild.
    /// </summary>
    string? _selectedStickiId;
    /// <summary>
    /// Set by ShowDeleteConfirm and cleared by HideDeleteConfirm. The overlay's Delete button acts
    /// on whatever id it holds at click time.
    /// </summary>
    string? _pendingDeleteStickiId;

    // Defers hiding on deactivation while the left mouse button is still held,
    // so a click or drag that is still in progress isn't cut off. The button
    // state is read from the OS via GetAsyncKeyState.
    System.Windows.Threading.DispatcherTimer? _blurDismissTimer;
    const int VkLButton = 0x01;

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// GetAsyncKeyState sets the high bit (0x8000) of its result while the key is down. The low bit
    /// is ignored here.
    /// </summary>
    static bool LeftMouseButtonHeld => (GetAsyncKeyState(VkLButton) & 0x8000) != 0;

    public PopupWindow(
        AppSettings settings, StickiStore store, LicenseService licenseService,
        SyncService syncService, Action openPurchase, Action showSettings, Action openSignIn,
        Action openAutoSticki)
    {
        _settings = settings;
        _store = store;
        _licenseService = licenseService;
        _syncService = syncService;
        _openPurchase = openPurchase;
        _showSettings = showSettings;
        _openSignIn = openSignIn;
        _openAutoSticki = openAutoSticki;

        // RefreshFromStore writes to named elements that InitializeComponent creates, so that call
        // must come first. OnClosed removes these same two handlers.
        InitializeComponent();
        _store.StickisChanged += RefreshFromStore;
        _licenseService.EntitlementChanged += RefreshFromStore;
        Activated += PopupWindow_Activated;
        RefreshFromStore();
    }

    /// <summary>
    /// Starts at MinValue so the first activation always passes the interval check.
    /// </summary>
    DateTime _lastForegroundRevalidateUtc = DateTime.MinValue;
    /// <summary>
    /// Activated can fire again while the async handler is still awaiting. This flag stops a second
    /// revalidation from overlapping the first.
    /// </summary>
    bool _foregroundRevalidateInFlight;
    static readonly TimeSpan ForegroundRevalidateInterval = TimeSpan.FromHours(1);

    // Revalidate the entitlement when the window gains focus, rate-limited
    // so quick alt-tabs don't hammer the endpoint.
    async void PopupWindow_Activated(object? sender, EventArgs e)
    {
        if (_foregroundRevalidateInFlight) return;
        // Example: the last success was at 10:00 and the window is activated at 10:40. That is 40
        // minutes, under the one-hour interval, so the handler returns without a network call.
        if (DateTime.UtcNow - _lastForegroundRevalidateUtc < ForegroundRevalidateInterval) return;

        _foregroundRevalidateInFlight = true;
        try
        {
            // The paywall provider is preferred when App has one. Otherwise validation runs only
            // for a signed-in user, and an anonymous user gets no call at all.
            if (App.PaywallProvider is { } paywall)
                await paywall.RefreshBothSourcesAsync();
            else if (_licenseService.IsAuthenticated)
                await _licenseService.ValidateAsync();

            // Reached only after the await completes. If it throws, the timestamp stays old so the
            // next activation retries, while finally still clears the flag.
            _lastForegroundRevalidateUtc = DateTime.UtcNow;
        }
        finally
        {
            _foregroundRevalidateInFlight = false;
        }
    }

    public void ShowNearTray()
    {
        var workArea = SystemParameters.WorkArea;
        // Pins the window 8 px inside the bottom-right of the work area. Example: a work area
        // whose right edge is 1920 and a width of 360 give Left = 1552.
        Left = workArea.Right - Width - 8;
        Top = workArea.Bottom - Height - 8;
        // Clears any delete overlay left over from the last time the popup was shown.
        HideDeleteConfirm();
        Show();
        Activate();
        Focus();
    }

    public void CreateNewSticki()
    {
        try
        {
            var created = _store.CreateSticki();
            // The new id can't match the current selection, so the toggle in SelectSticki opens
            // the new note.
            SelectSticki(created.Id);
        }
        catch (StickiStoreException ex)
        {
            // The store signals a limit by throwing StickiStoreException, and its message is shown
            // in the upgrade dialog.
            HandleLimitReached(ex);
        }
    }

    void RefreshFromStore()
    {
        // Store and license events may be raised off the UI thread. BeginInvoke re-queues this
        // method on the dispatcher, and the early return skips touching any controls from the
        // wrong thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RefreshFromStore));
            return;
        }

        var hasNotes = _store.Stickis.Count > 0;
        EmptyState.Visibility = hasNotes ? Visibility.Collapsed : Visibility.Visible;
        ListAndEditor.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateSub.Text = _licenseService.IsPro
            ? "Create as many Stickis as you need."
            : "Start your free trial to create unlimited Stickis that sync everywhere.";

        // Every card is rebuilt from scratch, including the open card's StickiEditorControl, so no
        // per-card UI state survives a refresh.
        StickiList.Items.Clear();
        foreach (var sticki in _store.Stickis)
            StickiList.Items.Add(BuildCard(sticki));

        // Drop a selection whose sticki no longer exists
        if (_selectedStickiId is not null && _store.FindById(_selectedStickiId) is null)
            _selectedStickiId = null;

        UpdateFooter();
    }

    // A paper-colored card with a slight seeded tilt (straight while open).
    // The open card gets a contrast edge, a stronger shadow and the note's
    // editor under its row.
    UIElement BuildCard(Sticki sticki)
    {
        var theme = StickiTheme.PaperFor(sticki);
        var rotation = StickiTheme.RotationFor(sticki.Id);
        // isOpen drives border, shadow, tilt, padding, title visibility, the collapse and delete
        // buttons, and whether an editor is attached.
        var isOpen = sticki.Id == _selectedStickiId;
        var edge = StickiTheme.EdgeColor(theme);

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(4, 4, 4, 4),
            Background = StickiTheme.FaceBrush(theme),
            BorderBrush = StickiTheme.EdgeBrush(theme),
            BorderThickness = new Thickness(isOpen ? 1.8 : 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = isOpen ? 0.18 : 0.10,
                BlurRadius = isOpen ? 12 : 6,
                ShadowDepth = isOpen ? 3 : 1.5,
                Direction = 270
            },
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(isOpen ? 0 : rotation)
        };

        var body = new StackPanel();

        // The preview row. Clicking it toggles the note open or shut.
        var row = new Border
        {
            Padding = isOpen ? new Thickness(10, 6, 10, 6) : new Thickness(12, 10, 12, 10),
            Cursor = Cursors.Hand
        };

        var rowContent = new Grid();
        // The labels take the remaining width through the star column, while the actions column is
        // sized to its buttons.
        rowContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The open row shows no title, only its action buttons.
        if (!isOpen)
        {
            var labels = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = DisplayTitle(sticki),
                FontFamily = StickiTheme.SansFont,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 14,
                Foreground = StickiTheme.InkBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var subtitle = new TextBlock
            {
                Text = Subtitle(sticki),
                FontFamily = StickiTheme.SansFont,
                FontSize = 11,
                Foreground = StickiTheme.InkBrush,
                Opacity = 0.65,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            labels.Children.Add(subtitle);
            Grid.SetColumn(labels, 0);
            rowContent.Children.Add(labels);
        }

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        // Attachment marker
        if (sticki.Attachment is not null)
        {
            actions.Children.Add(new TextBlock
            {
                Text = "\uE16C", // Attach
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Foreground = StickiTheme.InkBrush,
                Opacity = 0.7
            });
        }

        if (isOpen)
        {
            var collapse = new Button
            {
                Content = "\uE70E", // ChevronUp
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Style = (Style)FindResource("CreamGhostButton"),
                Foreground = StickiTheme.InkBrush,
                Padding = new Thickness(6, 2, 6, 2),
                ToolTip = "Collapse Sticki"
            };
            // Collapsing is just SelectSticki on the already-selected id, which toggles the
            // selection back to null.
            collapse.Click += (_, e) => { e.Handled = true; SelectSticki(sticki.Id); };
            actions.Children.Add(collapse);
        }

        // The delete button is collapsed on closed cards, so a note must be opened before it can
        // be deleted.
        var delete = new Button
        {
            Content = "\uE74D", // Delete
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Style = (Style)FindResource("CreamGhostButton"),
            Foreground = StickiTheme.InkBrush,
            Padding = new Thickness(6, 2, 6, 2),
            ToolTip = "Delete Sticki",
            Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed
        };
        delete.Click += (_, e) => { e.Handled = true; ShowDeleteConfirm(sticki.Id, DisplayTitle(sticki)); };
        actions.Children.Add(delete);

        Grid.SetColumn(actions, 1);
        rowContent.Children.Add(actions);

        row.Child = rowContent;
        row.MouseLeftButtonUp += (_, _) =>
        {
            // SelectSticki toggles: an open note is put shut.
            SelectSticki(sticki.Id);
        };

        body.Children.Add(row);

        // An open note gets a hairline rule and its editor under its row.
        if (isOpen)
        {
            body.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(12, 0, 12, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x47, edge.R, edge.G, edge.B))
            });

            body.Children.Add(new StickiEditorControl(sticki, _store, _syncService, _licenseService, _openPurchase));

            // Scrolls the open card into view once the rebuilt element is loaded, because the list
            // was just replaced.
            card.Loaded += (_, _) => card.BringIntoView();
        }

        card.Child = body;
        return card;
    }

    /// <summary>
    /// Falls back from Title to the first 48 characters of Text, then to the attachment filename,
    /// then to "Untitled". Example: with no title and a 100-character text, the result is
    /// Text[0..48], and any newlines inside it are kept.
    /// </summary>
    static string DisplayTitle(Sticki sticki)
    {
        if (!string.IsNullOrWhiteSpace(sticki.Title))
            return sticki.Title;
        if (!string.IsNullOrWhiteSpace(sticki.Text))
            return sticki.Text[..Math.Min(48, sticki.Text.Length)];
        if (!string.IsNullOrEmpty(sticki.Attachment?.Filename))
            return sticki.Attachment.Filename;
        return "Untitled";
    }

    /// <summary>
    /// An attachment outranks text. Otherwise the subtitle is the text up to its first '\n', so
    /// "Buy milk\nEggs" gives "Buy milk".
    /// </summary>
    static string Subtitle(Sticki sticki)
    {
        if (sticki.Attachment is { } attachment)
            return $"{attachment.Filename} · {StickiStore.FormatBytes(attachment.SizeBytes)}";
        if (!string.IsNullOrWhiteSpace(sticki.Text))
            return sticki.Text.Split('\n')[0];
        return "Empty";
    }

    // Toggles the note open or shut.
    void SelectSticki(string stickiId)
    {
        // Example: if "a" is selected, SelectSticki("a") sets null and SelectSticki("b") sets "b".
        // In both cases the whole list is rebuilt.
        _selectedStickiId = _selectedStickiId == stickiId ? null : stickiId;
        RefreshFromStore();
    }

    void ShowDeleteConfirm(string stickiId, string title)
    {
        _pendingDeleteStickiId = stickiId;
        // Only a blank title reaches the generic wording. DisplayTitle normally supplies text, but
        // 48 leading whitespace characters would be blank.
        DeleteConfirmSubtitle.Text = string.IsNullOrWhiteSpace(title)
            ? "This Sticki will be removed from all your devices."
            : $"“{title}” will be removed from all your devices.";
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    void HideDeleteConfirm()
    {
        _pendingDeleteStickiId = null;
        if (DeleteConfirmOverlay is not null)
            DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
    }

    void DeleteConfirmCancel_Click(object sender, RoutedEventArgs e) => HideDeleteConfirm();

    void DeleteConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        // The id is read before HideDeleteConfirm clears the field.
        var id = _pendingDeleteStickiId;
        HideDeleteConfirm();
        if (id is null)
            return;

        // Clearing the selection means no card is left open after deletion. RefreshFromStore would
        // also drop an id that no longer resolves.
        if (_selectedStickiId == id)
            _selectedStickiId = null;

        _store.DeleteSticki(id);
    }

    void UpdateFooter()
    {
        // Max(1, …) keeps a zero limit from dividing by zero, and Min caps usage so the ratio
        // stays between 0 and 1. Example: a limit of 0 and usage of 500 give 500 capped to 1, so
        // the bar shows full.
        var limit = Math.Max(1, (double)_store.CurrentStorageLimitBytes);
        var used  = Math.Min(limit, (double)_store.TotalUsedBytes);
        StorageBar.Value = used / limit;

        var count = _store.Stickis.Count;
        // Example: 1 note gives "1 Sticki · …", and 0 or 3 notes use "Stickis".
        StorageLabel.Text = $"{count} {(count == 1 ? "Sticki" : "Stickis")} · {StickiStore.FormatBytes(_store.TotalUsedBytes)} / {StickiStore.FormatBytes(_store.CurrentStorageLimitBytes)}";

        UpgradeButton.Visibility = _licenseService.IsPro ? Visibility.Collapsed : Visibility.Visible;
        SignInLink.Visibility = _licenseService.IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;
    }

    void HandleLimitReached(StickiStoreException ex)
    {
        // Purchase opens only when Confirm returns true.
        if (StickilyDialog.Confirm(this, "Limit reached", ex.Message, "Upgrade to Pro"))
            _openPurchase();
    }

    void NewButton_Click(object sender, RoutedEventArgs e) => CreateNewSticki();
    /// <summary>
    /// Refresh asks the sync service for an immediate sync instead of rebuilding locally. The list
    /// updates when the store raises StickisChanged.
    /// </summary>
    void RefreshButton_Click(object sender, RoutedEventArgs e) => _syncService.RequestImmediateSync();
    void SettingsButton_Click(object sender, RoutedEventArgs e) => _showSettings();
    void UpgradeButton_Click(object sender, RoutedEventArgs e) => _openPurchase();
    void SignInLink_Click(object sender, RoutedEventArgs e) => _openSignIn();
    void AutoStickiLink_Click(object sender, RoutedEventArgs e) => _openAutoSticki();

    void Window_Deactivated(object? sender, EventArgs e)
    {
        // The user may still be finishing a click or drag; wait for the
        // button to be released before hiding.
        if (LeftMouseButtonHeld)
        {
            DeferBlurDismiss();
            return;
        }
        // Hides rather than closes, so the window and its subscriptions stay alive for the next
        // ShowNearTray.
        Hide();
    }

    void DeferBlurDismiss()
    {
        // The timer is created once and reused across deactivations.
        _blurDismissTimer ??= CreateBlurDismissTimer();
        _blurDismissTimer.Start();
    }

    System.Windows.Threading.DispatcherTimer CreateBlurDismissTimer()
    {
        // Polls the button state every 100 ms until the button is released.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        timer.Tick += (_, _) =>
        {
            // Still down: keep waiting for the release.
            if (LeftMouseButtonHeld) return;

            timer.Stop();
            // Only hide if the window hasn't been activated again meanwhile.
            if (!IsActive) Hide();
        };
        return timer;
    }

    // Cancels a pending blur dismiss.
    public void KeepOpenAfterDrop() => _blurDismissTimer?.Stop();

    protected override void OnClosed(EventArgs e)
    {
        // Stops a pending dismiss so its tick can't call Hide after the window has closed.
        _blurDismissTimer?.Stop();
        _store.StickisChanged -= RefreshFromStore;
        _licenseService.EntitlementChanged -= RefreshFromStore;
        base.OnClosed(e);
    }
}
