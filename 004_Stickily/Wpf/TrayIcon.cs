using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using Stickily.Models;
using Stickily.Services;
using Stickily.Views;

namespace Stickily;

/// <summary>
/// The notification-area icon: a left click opens or hides the notes popup; its menu holds
/// Open/Hide, New Sticki, Auto Sticki…, Settings…, Check for Updates…, the trial item and Quit.
/// It creates the popup, the Auto Sticki window and Settings the first time they are asked for.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly AppSettings _settings;
    private readonly StickiStore _store;
    private readonly LicenseService _licenseService;
    private readonly DeviceService _deviceService;
    private readonly SyncService _syncService;
    private readonly AutoStickiService _autoSticki;
    private readonly IUpdateProvider _updateProvider;
    private TaskbarIcon? _icon;
    private PopupWindow? _popup;
    private AutoStickiWindow? _autoStickiWindow;
    private SettingsWindow? _settingsWindow;

    public TrayIcon(
        AppSettings settings,
        StickiStore store,
        LicenseService licenseService,
        DeviceService deviceService,
        SyncService syncService,
        AutoStickiService autoSticki,
        IUpdateProvider updateProvider)
    {
        _settings = settings;
        _store = store;
        _licenseService = licenseService;
        _deviceService = deviceService;
        _syncService = syncService;
        _autoSticki = autoSticki;
        _updateProvider = updateProvider;
    }

    private static App CurrentApp => (App)Application.Current;

    public void InitializeTray()
    {
        // NoLeftClickDelay lets a left click toggle the popup at once instead of waiting out the
        // double-click interval.
        _icon = new TaskbarIcon { ToolTipText = "Sticki.ly", IconSource = LoadIcon(), NoLeftClickDelay = true };
        _icon.TrayLeftMouseUp += (_, _) => TogglePopup();
        // The Auto Sticki hotkeys ask for the panel or, on the free plan, for the offer.
        _autoSticki.OpenPanelRequested += () => _icon.Dispatcher.BeginInvoke(ShowAutoSticki);
        // These events come from services and may be raised off the UI thread, so the handlers run
        // through the icon's dispatcher.
        _autoSticki.PaywallRequested += source => _icon.Dispatcher.BeginInvoke(() => OpenPurchase(source));
        // The menu is rebuilt on every entitlement change so the trial item follows the plan.
        _licenseService.EntitlementChanged += () => _icon.Dispatcher.BeginInvoke(RefreshContextMenu);
        RefreshContextMenu();
        // The icon is not part of any window's visual tree, so it is created explicitly.
        _icon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>Rebuilds the menu, so its labels follow the popup and the trial state.</summary>
    public void RefreshContextMenu()
    {
        if (_icon is null) return;
        var menu = new ContextMenu();
        // The label is read when the menu is built, so every show or hide of the popup has to call
        // this method again.
        Add(menu, _popup?.IsVisible == true ? "Hide Sticki.ly" : "Open Sticki.ly", TogglePopup);
        Add(menu, "New Sticki", NewSticki);
        Add(menu, "Auto Sticki…", ShowAutoSticki);
        Add(menu, "Settings…", ShowSettings);
        Add(menu, "Check for Updates…", () => _ = CheckForUpdatesAsync());
        // A null handler makes a disabled item, so Pro users see an "Active" label they cannot
        // click.
        if (_licenseService.IsPro) Add(menu, "Active", null);
        else Add(menu, "Start free trial", () => OpenPurchase("tray_menu"));
        Add(menu, "Quit", () => Application.Current.Shutdown());
        _icon.ContextMenu = menu;
    }

    public void ShowOrFocusPopupPublic()
    {
        EnsurePopup().ShowNearTray();
        RefreshContextMenu();
    }

    private void TogglePopup()
    {
        if (_popup?.IsVisible == true)
        {
            _popup.Hide();
            RefreshContextMenu();
            return;
        }
        ShowOrFocusPopupPublic();
    }

    private void NewSticki()
    {
        ShowOrFocusPopupPublic();
        // ShowOrFocusPopupPublic always creates the popup through EnsurePopup, so _popup is set
        // here.
        _popup!.CreateNewSticki();
    }

    /// <summary>
    /// The popup is created once and reused. The sign-in callback reads _popup when clicked, after
    /// the assignment has completed.
    /// </summary>
    private PopupWindow EnsurePopup() => _popup ??= new PopupWindow(
        _settings, _store, _licenseService, _syncService,
        openPurchase: () => OpenPurchase("popup"),
        showSettings: ShowSettings,
        openSignIn: () => _ = CurrentApp.ShowAccountGateDialogAsync(_popup, "popup_sign_in"),
        openAutoSticki: ShowAutoSticki);

    /// <summary>The gate decides: Pro goes on to the popup, anyone else sees sign-in or the offer.</summary>
    private static void OpenPurchase(string source) => CurrentApp.ShowGate(source);

    private void ShowAutoSticki()
    {
        // The Auto Sticki window is kept after its first use; Dispose force-closes it.
        _autoStickiWindow ??= new AutoStickiWindow(_settings, _autoSticki, _licenseService, OpenPurchase);
        _autoStickiWindow.ShowOrFocus();
    }

    private void ShowSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings, _licenseService, _deviceService, _syncService, _autoSticki, _updateProvider);
        _settingsWindow.AttachStore(_store);
        // Clearing the field on close makes the next request build a new window instead of
        // activating a closed one.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Any result type not matched below ends without a message.
        switch (await _updateProvider.CheckInteractiveAsync())
        {
            case UpdateCheckResult.UpToDate upToDate:
                MessageBox.Show($"Sticki.ly {upToDate.Version} is the latest version.", "Sticki.ly");
                break;
            case UpdateCheckResult.UpdateReady ready:
                // The update is applied only after a Yes; a false result from ApplyAsync means the
                // install failed.
                if (MessageBox.Show($"Sticki.ly {ready.Version} is ready. Restart to update now?", "Sticki.ly", MessageBoxButton.YesNo) == MessageBoxResult.Yes
                    && !await ready.ApplyAsync())
                    MessageBox.Show("The update couldn't be installed. Try again later.", "Sticki.ly");
                break;
            case UpdateCheckResult.Error error:
                MessageBox.Show(error.Message, "Sticki.ly");
                break;
        }
    }

    private static void Add(ContextMenu menu, string header, Action? onClick)
    {
        var item = new MenuItem { Header = header, IsEnabled = onClick is not null };
        if (onClick is not null) item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private static ImageSource? LoadIcon()
    {
        var stream = typeof(StickiStore).Assembly.GetManifestResourceStream("Stickily.Assets.stickily-icon-256.png");
        // OnLoad decodes the image at creation. A missing resource leaves the icon without an
        // image rather than throwing.
        return stream is null ? null : BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    public void Dispose()
    {
        // The windows are closed before the icon is disposed.
        _autoStickiWindow?.ForceClose();
        _settingsWindow?.Close();
        _popup?.Close();
        _icon?.Dispose();
        _icon = null;
    }
}
