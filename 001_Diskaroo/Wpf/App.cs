using System.Windows;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Views;

namespace Diskaroo;

/// <summary>
/// The Windows application: one instance at a time, the preferences, the TaldaTo account behind
/// <see cref="DeviceService"/> (which is also the paywall provider), onboarding on first run, then the main window.
/// </summary>
public class App : Application
{
    private Mutex? _singleInstance;

    public AppSettings Settings { get; } = AppSettings.Load();

    public DeviceService DeviceService { get; private set; } = null!;

    public IPaywallProvider PaywallProvider => DeviceService;

    /// <summary>The Watcharoo tray icon: while it shows, a Pro user's closed main window keeps Diskaroo running.</summary>
    public TrayIcon? TrayIcon { get; private set; }

    /// <summary>Watcharoo (keep watching after the window closes) is a Pro feature.</summary>
    public bool CanRunWatcharoo() => PaywallProvider.IsPro;

    public App()
    {
        // The brushes the screens read by key; FindResource throws for a key no dictionary holds.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Diskaroo.Wpf;component/AppResources.xaml", UriKind.Relative) });
    }

    /// <summary>Lets the elevated instance that replaces this one take the single-instance lock.</summary>
    public void ReleaseSingleInstanceMutexForElevationHandover()
    {
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        _singleInstance = null;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _singleInstance = new Mutex(true, Constants.BundleId, out var first);
        if (!first)
        {
            // Another instance owns the mutex: this one holds no lock for OnExit to release.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ToastNotificationService.SetAumid();
        AnalyticsService.Initialize(SettingsStore.GetBool(SettingsStore.TelemetryOptOutKey, false));
        var account = await TaldaToService.CreateAsync(SettingsStore.GetString("analyticsDeviceId"));
        DeviceService = new DeviceService(account, Settings);

        if (!Settings.HasCompletedOnboarding)
        {
            new OnboardingWindow(Settings, DeviceService).ShowDialog();
        }

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
        TrayIcon = new TrayIcon(Settings);
        TrayIcon.InitializeTray();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        TrayIcon?.Dispose();
        AnalyticsService.Dispose();
        ReleaseSingleInstanceMutexForElevationHandover();
        base.OnExit(e);
    }
}
