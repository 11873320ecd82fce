using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using Diskaroo.Models;
using Diskaroo.Services;

namespace Diskaroo;

/// <summary>
/// The notification-area icon that keeps Diskaroo reachable while Watcharoo runs with the main window closed:
/// a left click or Open Diskaroo brings the window back, Scan a Folder… scans through
/// <see cref="MainWindow.RequestScanFromTray"/>, Quit ends the app. A click on one of the app's toasts lands here.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly AppSettings _settings;
    private TaskbarIcon? _icon;

    public TrayIcon(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>True while the icon sits in the notification area.</summary>
    public bool IsVisible => _icon is { IsCreated: true, Visibility: Visibility.Visible };

    private static MainWindow? Window => Application.Current.MainWindow as MainWindow;

    public void InitializeTray()
    {
        _icon = new TaskbarIcon { ToolTipText = "Diskaroo", IconSource = LoadIcon(), NoLeftClickDelay = true };
        _icon.TrayLeftMouseUp += (_, _) => ShowWindow();
        var menu = new ContextMenu();
        Add(menu, "Open Diskaroo", ShowWindow);
        Add(menu, "Scan a Folder…", ScanFolder);
        Add(menu, "Quit Diskaroo", Quit);
        _icon.ContextMenu = menu;
        ToastNotificationService.Activated += OnToastActivated;
        _icon.ForceCreate(enablesEfficiencyMode: false);
    }

    private static void ShowWindow()
    {
        if (Window is not { } window) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void ScanFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder to scan",
            SelectedPath = _settings.LastScanPath ?? "",
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        ShowWindow();
        Window?.RequestScanFromTray(dialog.SelectedPath);
    }

    private void Quit()
    {
        // The icon goes first, so the main window's close is a real quit, not a move to the background.
        Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>A toast click (raised off the UI thread): any toast opens the window; a volume alert also scans that volume.</summary>
    private void OnToastActivated(object? sender, ToastActivationArgs args) =>
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ShowWindow();
            if (args.Action == "openVolume") Window?.RequestScanFromTray(args.Volume);
        });

    private static void Add(ContextMenu menu, string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private static ImageSource? LoadIcon()
    {
        var stream = typeof(Constants).Assembly.GetManifestResourceStream("Diskaroo.Assets.diskaroo-icon-256.png");
        return stream is null ? null : BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    public void Dispose()
    {
        ToastNotificationService.Activated -= OnToastActivated;
        _icon?.Dispose();
        _icon = null;
    }
}
