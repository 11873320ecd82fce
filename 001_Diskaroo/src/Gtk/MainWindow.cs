using System;
using System.ComponentModel;
using System.Threading.Tasks;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using Diskaroo.ViewModels;
using Gdk;
using GObject;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>The Diskaroo shell window. Content is picked by swapping views as the view model's current screen changes.
/// Settings opens in its own modal window.</summary>
sealed class MainWindow : ApplicationWindow
{
    /// <summary>
    /// Natural main window size, used as the first default size and as the main screen's size when
    /// no saved width / height exists.
    /// </summary>
    private const double MainNaturalWidth  = 1180;
    private const double MainNaturalHeight = 760;

    private readonly MainWindowViewModel _vm;
    private readonly Stack _stack;
    private readonly Box _loadingPage;
    private readonly Label _statusBanner;
    private readonly Box _contentHost;
    private readonly Overlay _contentOverlay;
    private readonly LanvabexGtkOnboardingHost _onboardingHost;

    /// <summary>
    /// Tracks the view model the current view was built for, so a repeated change notice for the
    /// same one doesn't rebuild the view.
    /// </summary>
    private object? _currentVm;
    private Widget? _currentView;
    /// <summary>
    /// The size class last applied. Null until the first sizing, and PersistWindowState saves only
    /// while this is Main.
    /// </summary>
    private ShellScreen? _appliedSizeClass;
    private Diskaroo.Models.AppSettings? _settings;
    private Window? _settingsWindow;
    /// <summary>
    /// Set after the first main-window sizing, so the saved maximized state is restored only once
    /// per window.
    /// </summary>
    private bool _maximizeRestoreDone;

    // Completed as soon as the scan view is actually mapped, tracked independently of VM events.
    private readonly TaskCompletionSource _scanSurfaceReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MainWindow(Application app, MainWindowViewModel vm)
    {
        _vm = vm;
        Application  = app;
        Title        = "Diskaroo";
        // Placeholder size for the first frame. ApplyStepSize below replaces it once the current
        // screen is known.
        SetDefaultSize((int)MainNaturalWidth, (int)MainNaturalHeight);
        AddCssClass("diskaroo-root");

        DiskarooTheme.Apply(_vm.Settings.Appearance);
        DiskarooUi.LoadAppIcon();

        _stack = new Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);

        var (loadingPage, statusBanner) = BuildLoadingPage();
        _loadingPage = loadingPage;
        _statusBanner = statusBanner;
        _stack.AddNamed(_loadingPage, "loading");

        _contentHost = TalviDex.GtkUi.Box(Orientation.Vertical);
        _contentHost.Hexpand = true;
        _contentHost.Vexpand = true;

        _contentOverlay = new global::Gtk.Overlay { Hexpand = true, Vexpand = true };
        _contentOverlay.SetChild(_contentHost);
        _stack.AddNamed(_contentOverlay, "content");

        _stack.SetVisibleChildName("loading");
        SetChild(_stack);

        // The window owns one content overlay. It hosts our content host below and the onboarding tour above it, so the
        // tour's scrim / spotlight / card are painted on top of the same window they're anchored to.
        _onboardingHost = new LanvabexGtkOnboardingHost(_contentOverlay, null, TaldaTo.Offer.OfferTheme.For("diskaroo"));

        _vm.OnboardingFlowFactory = (config, signals) => BuildOnboardingFlowAsync(config, signals);

        // The tour's "wait for the scan surface" step completes once the Scan screen is mapped.
        _vm.ScanSurfaceReady = () => _scanSurfaceReady.Task;
        _vm.SettingsWindowRequested += OpenSettingsWindow;
        _vm.QuitRequested += OnQuitRequested;

        // Keyboard shortcuts on the scan screen: back / up, and ctrl+comma for settings.
        var keys = EventControllerKey.New();
        // Capture phase runs this handler before focused children such as text entries or the
        // treemap can take Alt+Left / Alt+Up / Ctrl+comma.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += OnWindowKeyPressed;
        AddController(keys);

        OnCloseRequest += (_, _) =>
        {
            PersistWindowState();
            _vm.Shutdown();
            // Returning false lets the close go ahead after saving.
            return false;
        };

        // When the window becomes active again, refresh the gift screen.
        OnNotify += (_, args) =>
        {
            // Only the transition to active matters. Other property notices and deactivation are
            // ignored.
            if (args.Pspec.GetName() != "is-active" || !IsActive)
            {
                return;
            }

            if (_vm.Screen == ShellScreen.Gift && _vm.CurrentViewModel is GiftViewModel gift)
            {
                gift.OnResumed();
            }
        };

        _vm.PropertyChanged += OnVmPropertyChanged;

        // Size first, then fill content, so the first view is laid out at the size for its screen.
        ApplyStepSize(_vm.Screen);
        SyncFromVm();
    }

    private bool OnWindowKeyPressed(EventControllerKey sender, EventControllerKey.KeyPressedSignalArgs args)
    {
        if (_vm.CurrentViewModel is not ScanViewModel scan)
        {
            // Shortcuts apply only on the scan screen. Returning false lets the key go on to other
            // handlers.
            return false;
        }

        var alt = args.State.HasFlag(ModifierType.AltMask);
        if (alt && args.Keyval == Gdk.Constants.KEY_Left)
        {
            if (scan.CanGoBack)
            {
                scan.Back();
            }

            // The key is consumed even when going back isn't possible, so Alt+Left never reaches
            // another handler.
            return true;
        }

        if (alt && args.Keyval == Gdk.Constants.KEY_Up)
        {
            if (scan.CanGoUp)
            {
                scan.Up();
            }

            return true;
        }

        // ctrl+comma is the universal settings shortcut.
        if (args.State.HasFlag(ModifierType.ControlMask) && Gdk.Functions.KeyvalToLower(args.Keyval) == Gdk.Constants.KEY_comma)
        {
            scan.OpenSettingsCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>Remembers the regular main window's size and maximized state so the next launch restores it. Only once
    /// the main window has been shown (the sign-in / onboarding steps are smaller and shouldn't overwrite it), and the saved
    /// size is the window's default (un-maximized) size, so it survives a maximize / quit.</summary>
    private void PersistWindowState()
    {
        try
        {
            // Only the main size class is saved. Welcome, sign-in and gift sizes come from the
            // sizer and would overwrite the user's size.
            if (_appliedSizeClass != ShellScreen.Main)
            {
                return;
            }

            var settings = _vm.Settings;
            settings.WindowMaximized = IsMaximized();
            // The default size stays at the un-maximized size while maximized. For example, a
            // saved 1180×760 is kept even after maximize and quit.
            GetDefaultSize(out var width, out var height);
            // A zero or negative size is skipped, so the previous saved size stays.
            if (width > 0 && height > 0)
            {
                settings.WindowWidth = width;
                settings.WindowHeight = height;
            }

            settings.Save();
        }
        catch { }
    }

    private (Box, Label) BuildLoadingPage()
    {
        var box = TalviDex.GtkUi.Box(Orientation.Vertical, 16);
        box.Halign = Align.Center;
        box.Valign = Align.Center;
        box.Hexpand = true;
        box.Vexpand = true;

        var spacerTop = new Label();
        spacerTop.AddCssClass("h1");
        spacerTop.SetText("Diskaroo");
        box.Append(spacerTop);

        var spinner = new Spinner { WidthRequest = 32, HeightRequest = 32 };
        spinner.Start();
        box.Append(spinner);

        var status = new Label();
        status.AddCssClass("muted");
        status.SetText("Starting up…");
        box.Append(status);

        return (box, status);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Marshal back onto the GTK main loop.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.Screen):
                    // Screen size is applied before the visible page switches.
                    ApplyStepSize(_vm.Screen);
                    SyncScreen();
                    break;
                case nameof(MainWindowViewModel.CurrentViewModel):
                    SwapContent();
                    break;
                case nameof(MainWindowViewModel.StatusBanner):
                    _statusBanner.SetText(_vm.StatusBanner);
                    break;
                case nameof(MainWindowViewModel.IsLoading):
                    SyncScreen();
                    break;
            }
        });
    }

    private void SyncFromVm()
    {
        _statusBanner.SetText(_vm.StatusBanner);
        SwapContent();
        SyncScreen();
    }

    private void SyncScreen()
    {
        _stack.SetVisibleChildName(_vm.IsLoading ? "loading" : "content");
    }

    private void SwapContent()
    {
        var target = _vm.CurrentViewModel;
        // Same instance means the same screen, so the live view and its state are kept.
        if (!ReferenceEquals(target, _currentVm))
        {
            _currentVm = target;
            if (_currentView != null)
            {
                if (_currentView is ScanView)
                {
                    // Tour anchors point into the scan view, so they are dropped before it is
                    // removed.
                    _onboardingHost.ClearAnchors();
                }

                _contentHost.Remove(_currentView);
                _currentView = null;
            }

            _currentView = target switch
            {
                WelcomeViewModel welcome => BuildWelcomeView(welcome),
                SignInViewModel signIn => new DiskarooSignInView(signIn, _vm.Account!),
                GiftViewModel gift => new DiskarooGiftView(gift),
                ScanViewModel scan => BuildScanView(scan),
                _ => null
            };

            if (_currentView != null)
            {
                _contentHost.Append(_currentView);
            }
        }
    }

    private Widget BuildWelcomeView(WelcomeViewModel vm)
    {
        if (_vm.Account is not { } account)
        {
            // Without an account the welcome screen shows an empty box rather than failing.
            return TalviDex.GtkUi.Box(Orientation.Vertical);
        }

        return new DiskarooWelcomeView(vm, account);
    }

    private Widget BuildScanView(ScanViewModel vm)
    {
        _settings = vm.Settings;
        var view = new ScanView(vm, () => this);
        view.SettingsRequested += () => vm.OpenSettingsCommand.Execute(null);

        _onboardingHost.RegisterAnchor("scan_home", view.ScanHomeAnchor);
        _onboardingHost.RegisterAnchor("treemap", view.TreemapAnchor);

        // When the scan screen is mapped, the tour's "wait for the scan surface" step can go on. Signal once; repeat
        // maps are no-ops (TrySetResult).
        view.OnMap += (_, _) => UiDispatcher.Post(() => _scanSurfaceReady.TrySetResult());

        return view;
    }

    private async Task<OnboardingFlow> BuildOnboardingFlowAsync(OnboardingConfig config, OnboardingSignals signals)
    {
        // The tour needs the account's manager and secret store, so it cannot be built earlier.
        var account = _vm.Account ?? throw new InvalidOperationException("The account facade is not ready yet.");
        config = config with { Lockup = DiskarooUi.LoadAppIcon() };
        return await OnboardingFlow.CreateAsync(config, _onboardingHost, signals, account.Manager, account.SecretStore)
            .ConfigureAwait(false);
    }

    private void OpenSettingsWindow(SettingsViewModel vm)
    {
        // One settings window at a time. A second request raises the existing one.
        if (_settingsWindow != null)
        {
            _settingsWindow.Present();
            return;
        }

        var win = Window.New();
        win.Title = "Account & Settings";
        win.SetTransientFor(this);
        win.SetModal(true);
        win.SetDefaultSize(540, 600);
        win.AddCssClass("diskaroo-root");

        var view = new SettingsView(vm, _vm.Settings, () => win);
        win.SetChild(view);

        // Clearing the field here lets the next request build a fresh window. Returning false
        // allows the close.
        win.OnCloseRequest += (_, _) => { _settingsWindow = null; return false; };
        // A view-model close and a sign-out both go through Close, so the handler above also runs
        // for them.
        vm.CloseRequested += () => win.Close();
        vm.SignedOut += () => win.Close();

        _settingsWindow = win;
        win.Present();
    }

    /// <summary>Sizes the window for each step of a flow, and for the regular main view uses the user's saved width /
    /// height from last time. Clamped to the monitor's size so a small display shrinks it to fit.</summary>
    private void ApplyStepSize(ShellScreen screen)
    {
        var sizeClass = screen switch
        {
            ShellScreen.Welcome => ShellScreen.Welcome,
            ShellScreen.SignIn => ShellScreen.SignIn,
            ShellScreen.Gift => ShellScreen.Gift,
            ShellScreen.Main or ShellScreen.Settings => ShellScreen.Main,
            _ => (ShellScreen?)null
        };

        // Resizing only on a class change keeps a size the user set within the same class.
        if (sizeClass == null || sizeClass == _appliedSizeClass)
        {
            return;
        }

        _appliedSizeClass = sizeClass;

        try
        {
            var (workWidth, workHeight) = WorkArea();

            OfferWindowSize size;
            switch (sizeClass.Value)
            {
                case ShellScreen.Welcome:
                    size = LanvabexOfferWindowSizer.Preferred(workWidth, workHeight, OfferWindowStep.Welcome);
                    break;
                case ShellScreen.SignIn:
                    size = LanvabexOfferWindowSizer.Preferred(workWidth, workHeight, OfferWindowStep.SignIn);
                    break;
                case ShellScreen.Gift:
                    size = LanvabexOfferWindowSizer.Preferred(workWidth, workHeight, OfferWindowStep.Chooser);
                    break;
                default:
                    // The user's saved main window size from last time, the natural size when unknown.
                    var width = MainNaturalWidth;
                    var height = MainNaturalHeight;
                    var saved = _vm.Settings;
                    if (saved.WindowWidth is > 0 && saved.WindowHeight is > 0)
                    {
                        width = saved.WindowWidth.Value;
                        height = saved.WindowHeight.Value;
                    }

                    // Clamped to the monitor, for example a saved 1600 wide on a 1366 monitor
                    // gives 1366. A 0 work area means unknown and leaves it unclamped.
                    size = new OfferWindowSize(
                        workWidth > 0 ? Math.Min(width, workWidth) : width,
                        workHeight > 0 ? Math.Min(height, workHeight) : height);
                    break;
            }

            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));

            // Restore a maximized window after the size above (once, at the first main-window sizing) so the
            // un-maximized size is still the user's saved width / height.
            if (sizeClass.Value == ShellScreen.Main && !_maximizeRestoreDone)
            {
                _maximizeRestoreDone = true;
                if (_vm.Settings.WindowMaximized)
                {
                    Maximize();
                }
            }
        }
        catch { }
    }

    /// <summary>The size of the monitor the window is on (or the first monitor); (0, 0) if unknown.</summary>
    private (double width, double height) WorkArea()
    {
        try
        {
            var display = GetDisplay();
            var surface = GetSurface();
            // Before the window is realized there is no surface, so the first monitor is used
            // instead.
            var monitor = surface != null ? display?.GetMonitorAtSurface(surface) : null;
            if (monitor == null)
            {
                var monitors = display?.GetMonitors();
                if (monitors is { } current && current.GetNItems() > 0)
                {
                    monitor = current.GetObject(0) as Gdk.Monitor;
                }
            }

            if (monitor == null)
            {
                return (0, 0);
            }

            // Full monitor geometry, panels and docks included.
            var geometry = monitor.Geometry;
            return (geometry.Width, geometry.Height);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Posted so the close runs on the main loop, even when the request comes from another thread.
    /// </summary>
    private void OnQuitRequested() => UiDispatcher.Post(Close);
}
