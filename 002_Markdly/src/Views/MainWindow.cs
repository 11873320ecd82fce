/*
 * Builds the application's main window as one part of a partial class: a Stack switches between a
 * pulsing loading page and an overlay whose host box holds either the editor shell or a screen
 * view built from the view model's current overlay object. The constructor creates the widgets,
 * the first DocumentSession, key, focus and drag-drop controllers and the onboarding host, and
 * only the window that IsFirstWindow reports takes on the shell's update, onboarding and
 * launch-open hooks. Other windows copy an existing window's size, reveal themselves and sync
 * their screens separately. View-model property changes are posted to the UI dispatcher and routed
 * to screen, status, cloud and trial-chip updates. Window sizing maps each screen to a size class,
 * skips a class already applied, computes sizes from the monitor work area and ignores any sizing
 * error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TaldaTo;
using TalviDex;
using GObject;
using Gdk;
using Gio;
using Gtk;
using Markdly.Models;
using Markdly.Services;
using Markdly.ViewModels;
using Markdly.Views.Editor;
using GtkApplication = Gtk.Application;
using TaldaTo.Offer;
using Markdly.Gtk;
using Markdly.Onboarding;
using Markdly.Utilities;
using GSimpleActionGroup = Gio.SimpleActionGroup;
using GMenu = Gio.Menu;

namespace Markdly.Views;

// The main Gtk window: a stack of a loading page and a content host that holds either the
// editor or one of the shell's screens. Built entirely in code.

// All document work goes through the active DocumentSession; sessions are the tabs.
public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    private readonly MainWindowViewModel _vm;
    private readonly Stack _stack;
    private readonly Box _loadingPage;
    private readonly Overlay _overlayRoot;
    private readonly MarkdlyOnboardingHost _onboardingHost;
    private LanvabexTrialChip? _trialChip;
    private Box? _trialBanner;
    private readonly Box _contentHost;
    private Widget? _editorShell;
    private object? _currentOverlayVm;
    private Widget? _currentOverlayView;
    /// <summary>
    /// The size class last applied to the window, or null when the screen had none; ApplyStepSize
    /// and EnsureEditorSize compare against it so the same class is not applied twice.
    /// </summary>
    private ShellScreen? _appliedSizeClass;
    private readonly MarkdownSourceEditor _editor;
    private readonly VisualEditorView _visual;
    private readonly Label _statusText;
    private readonly StatusLine _status;
    private readonly Label _versionText;
    private readonly Label _vimModeText;
    private readonly FindReplaceBar _findBar;
    private readonly Label _wordCountText;
    private readonly Label _fontReadout;
    private readonly Button _appearanceButton;
    private readonly Box _formatCluster;
    private readonly Paned _splitPaned;
    private readonly Box _appBarRow;
    private readonly Box _statusRow;
    private Button _viewEditorBtn;
    private Button _viewSplitBtn;
    private Button _viewPreviewBtn;
    private Button _boldButton;
    private string? _viewModeBeforeGuidedRun;
    private string? _guidedStepOnScreen;
    private readonly Button _outlineButton;
    private readonly Widget _outlineColumn;
    private readonly Box _outlineList;
    private Paned? _outlinePaned;
    private const int OutlineSidebarWidth = 220;
    private readonly MenuButton _moreButton;
    private GMenu? _recentSection;
    private GSimpleActionGroup? _moreActions;
    private AgentWorkspaceService? _agentWorkspace;
    private AgentWorkspaceSidebar? _workspaceSidebar;
    private Paned? _shellPaned;
    private Button? _workspaceToolbarButton;
    private Button? _undoButton;
    private Button? _redoButton;
    private const int WorkspaceSidebarWidth = 260;
    private Button _cloudButton;
    private MenuButton? _cloudMenuButton;
    private GSimpleActionGroup? _cloudActions;
    private bool _cloudCompact;
    /// <summary>
    /// The session whose buffer the editor shows; the document properties below read and write
    /// through it.
    /// </summary>
    private DocumentSession _active;
    private DocumentTabStrip? _tabStrip;
    private bool _switchingSession;
    private RecoveryService? _recovery;
    /// <summary>
    /// Marked volatile, so a read on any thread sees the latest write.
    /// </summary>
    private volatile bool _restartOverUnlockedChosen;
    private VimModeController? _vim;
    private const int DebounceMs = 250;
    private string? _lastSizedText;
    private bool _previewReady;
    private bool _visualHasCaret;
    private bool _visualStale;
    private bool _visualSyncQueued;
    private bool _isFullScreen;
    private bool _editorSeeded;
    private bool _welcomeDocumentPending;
    private bool _themeSubscribed;
    private bool _recoveryOffered;
    private System.Threading.Tasks.Task? _recoveryOfferTask;
    private bool _openingPending;
    private bool _editorReady;
    private const double EditorNaturalWidth = 1100d;
    private const double EditorNaturalHeight = 700d;
    private bool _splitDividerCentering;
    private bool _allowClose;
    private bool _unsavedAnswered;
    /// <summary>
    /// These static fields are shared by every MainWindow in the process, not held per window.
    /// </summary>
    private static MarkdlyReviewContext? s_reviewContext;
    private static MainWindow? s_front;
    private static bool s_quitting;
    private readonly GtkApplication _app;
    private readonly MainWindow? _firstWindow;
    private bool _steppedAside;
    private bool _closingWindowOnly;
    private bool _retired;
    private bool _closeQueued;
    private ShellScreen? _lastScreen;

    /// <summary>
    /// Passes straight through to the active session and, unlike the properties below, does not
    /// refresh the tab strip.
    /// </summary>
    private bool BufferFromEncryptedSource
    {
        get => _active.BufferFromEncryptedSource;
        set => _active.BufferFromEncryptedSource = value;
    }

    /// <summary>
    /// The setter returns early on an ordinally equal value, so the tab strip is re-synced only on
    /// a real change; setting "Notes" twice in a row refreshes it once.
    /// </summary>
    private string OpenCloudTitle
    {
        get => _active.CloudTitle;
        set
        {
            if (string.Equals(_active.CloudTitle, value, StringComparison.Ordinal)) return;
            _active.CloudTitle = value;
            SyncTabStrip();
        }
    }

    /// <summary>
    /// As with the cloud title, an unchanged path, including null to null, triggers no tab-strip
    /// sync.
    /// </summary>
    private string? CurrentFilePath
    {
        get => _active.FilePath;
        set
        {
            if (string.Equals(_active.FilePath, value, StringComparison.Ordinal)) return;
            _active.FilePath = value;
            SyncTabStrip();
        }
    }

    /// <summary>
    /// The tab strip is only re-synced when the dirty flag actually flips.
    /// </summary>
    private bool IsDirty
    {
        get => _active.IsDirty;
        set
        {
            if (_active.IsDirty == value) return;
            _active.IsDirty = value;
            SyncTabStrip();
        }
    }

    /// <summary>
    /// Counts sessions that are both unsaved and loaded from an encrypted source; with three
    /// sessions of which one is dirty and encrypted and one is dirty but plain, the result is 1.
    /// </summary>
    private int UnlockedWithChanges()
    {
        return AllSessions.Count(s => s.IsDirty && s.BufferFromEncryptedSource);
    }

    private readonly List<DocumentSession> _sessions = new();
    private string _appearance = "Auto";
    private readonly UiTimer _debounce = new UiTimer();
    /// <summary>
    /// Both start at -1, which lies outside any valid text index.
    /// </summary>
    private int _lastSizedStart = -1;
    private int _lastSizedEnd = -1;
    private string _viewMode = "split";
    private readonly PendingOpens _pendingOpens = new PendingOpens();

    private MainWindowViewModel Shell => _vm;
    private AppSettings Settings => _vm.Settings;
    private AnalyticsService Analytics => _vm.Analytics;

    /// <summary>
    /// The public constructor makes a first window by passing null for both the first window and
    /// the window to size like.
    /// </summary>
    public MainWindow(GtkApplication app, MainWindowViewModel vm)
        : this(app, vm, null, null)
    {
    }

    private MainWindow(GtkApplication app, MainWindowViewModel vm, MainWindow? firstWindow, global::Gtk.Window? like)
        : base()
    {
        // The first-window reference is stored before any IsFirstWindow check below.
        _vm = vm; _app = app; _firstWindow = firstWindow;
        Application = app;
        Title = "Markdly";
        // Matches EditorNaturalWidth and EditorNaturalHeight and stays the size until
        // ApplyStepSize or SizeLike replaces it.
        SetDefaultSize(1100, 700);
        if (!IsFirstWindow) SizeLike(like);
        if (IsFirstWindow) _vm.PrepareForUpdateRestart = CanRestartForUpdate;
        if (IsFirstWindow) _vm.ConfirmUpdateInstall = ConfirmUpdateRestartAsync;
        // A missing Settings object falls back to the "Auto" appearance when choosing the light or
        // dark chrome.
        MarkdlyChromeTheme.Apply(MarkdlyChromeTheme.IsLight(Settings?.AppearanceMode ?? "Auto"));

        // On focus entry the first window copies the vim setting into the active session, marking
        // an untitled document dirty when that flag changes, then saves a dirty document that has
        // a path without awaiting the save.
        EventControllerFocus autosaveFocus = EventControllerFocus.New();
        autosaveFocus.OnEnter += (_, _) =>
        {
            if (!IsFirstWindow) return;
            if (_active.VimModeEnabled != (Settings?.VimModeEnabled == true)) { _active.VimModeEnabled = Settings?.VimModeEnabled == true; if (_active.FilePath is null) IsDirty = true; }
            if (_active.IsDirty && _active.FilePath is not null) _ = FileSaveAsync();
        };
        AddController(autosaveFocus);

        // A loading page only until the launch check settles.
        _stack = new Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        _loadingPage = BuildLoadingPage();
        _stack.AddNamed(_loadingPage, "loading");
        _contentHost = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        _contentHost.Hexpand = true; _contentHost.Vexpand = true;
        // The content host sits inside an Overlay so the onboarding host can draw on top of it.
        _overlayRoot = global::Gtk.Overlay.New();
        _overlayRoot.Hexpand = true; _overlayRoot.Vexpand = true;
        _overlayRoot.SetChild(_contentHost);
        _stack.AddNamed(_overlayRoot, "content");
        // The onboarding host draws over the content overlay.
        _onboardingHost = new MarkdlyOnboardingHost(_overlayRoot, this, OfferTheme.For("markdly"));
        _onboardingHost.EditorSizeRequested = EnsureEditorSize;
        // Only the first window hands its onboarding host, welcome, guided-run, quit and account
        // callbacks to the shared view model.
        if (IsFirstWindow)
        {
            _vm.OnboardingHost = _onboardingHost;
            _vm.ShowWelcomeDocumentRequested = ShowWelcomeDocument;
            _vm.GuidedRunStarting = BeginGuidedViewMode;
            _vm.GuidedRunEnded = EndGuidedViewMode;
            _vm.Lockup = MarkdlyUi.LoadDisplayLogo();
            _vm.QuitRequested += () => Application!.Quit();
            _vm.AccountManagerReady = OnAccountManagerReady;
        }
        // Stays on the loading page until SyncScreen switches to the content page.
        _stack.SetVisibleChildName("loading");
        SetChild(_stack);

        // The widgets come back through out parameters, which lets the readonly fields be assigned
        // from a helper while the constructor runs.
        _editorShell = BuildEditorShell(
            out _editor, out _visual, out _statusText, out _versionText, out _vimModeText,
            out _findBar, out _wordCountText, out _fontReadout, out _appearanceButton, out _formatCluster,
            out _splitPaned, out _appBarRow, out _statusRow, out _outlineButton, out _outlineColumn, out _outlineList, out _moreButton);
        // StatusLine receives how to show text and how to run a callback after a delay.
        _status = new StatusLine(ShowStatusText, (t, run) => UiTimer.PostAfter(t, run));
        // The first session exists and is attached to the editor before the editor and cloud
        // behaviours are wired, so they always have a buffer to work on.
        _active = NewSession(null);
        _sessions.Add(_active);
        _editor.AttachBuffer(_active.Buffer);
        SyncTabStrip();
        WireEditorBehaviors();
        WireCloudLibrary();

        EventControllerKey windowKeys = EventControllerKey.New();
        // Capture phase lets the window see key presses before the focused child widget handles
        // them.
        windowKeys.SetPropagationPhase(PropagationPhase.Capture);
        windowKeys.OnKeyPressed += OnWindowKeyPressed;
        AddController(windowKeys);

        WireDragDrop();

        OnCloseRequest += OnWindowCloseRequest;

        // Onboarding anchors point at this window's buttons, so only the first window registers
        // them.
        if (IsFirstWindow)
        {
            RegisterOnboardingAnchor(MarkdlyExperience.BoldAnchorId, _boldButton);
            RegisterOnboardingAnchor(MarkdlyExperience.PreviewAnchorId, _viewPreviewBtn);
            RegisterOnboardingAnchor(MarkdlyExperience.SplitAnchorId, _viewSplitBtn);
            RegisterOnboardingAnchor(MarkdlyExperience.CloudAnchorId, _cloudButton);
        }

        _onboardingHost.StepPresenting = PrepareForGuidedStep;
        _onboardingHost.ContinueRequested = _vm.AdvanceGuidedStep;

        _editor.TextEdited += (_, _) => QueueVisualSync();
        // A change to either default dimension saves the window frame.
        OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "default-width" || args.Pspec.GetName() == "default-height") SaveWindowFrame();
        };
        _vm.PropertyChanged += OnVmPropertyChanged;
        RegisterWindow();
        AttachToReviewMode();
        // A secondary window reveals itself and returns here, skipping the launch arguments and
        // the initial view-model sync.
        if (!IsFirstWindow)
        {
            RevealAnotherWindow();
            return;
        }

        // Opens passed at launch.
        _pendingOpens.Add(Program.LaunchArgs);

        ApplyStepSize(_vm.Screen);
        SyncFromVm();
    }

    /// The loading page: the logo over a pulsing progress line, centred in the window.
    private static Box BuildLoadingPage()
    {
        Box page = TalviDex.GtkUi.Box(Orientation.Vertical, 14);
        page.Halign = Align.Center;
        page.Valign = Align.Center;
        page.Hexpand = true;
        page.Vexpand = true;
        Gdk.Texture? logo = MarkdlyUi.LoadDisplayLogo();
        if (logo is not null)
        {
            Image mark = Image.NewFromPaintable(logo);
            // Draws the logo at 64 pixels and leaves it out when no logo loads.
            mark.SetPixelSize(64);
            page.Append(mark);
        }
        ProgressBar progress = ProgressBar.New();
        progress.WidthRequest = 160;
        // Pulsing keeps the line visibly alive while loading.
        var pulse = new UiTimer { Interval = TimeSpan.FromMilliseconds(120) };
        pulse.Tick += () => progress.Pulse();
        pulse.Start();
        page.Append(progress);
        return page;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every view-model change is handled on the UI thread.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.Screen):
                    ApplyStepSize(_vm.Screen);
                    SyncScreen();
                    break;
                case nameof(MainWindowViewModel.OverlayViewModel):
                    SyncScreen();
                    break;
                case nameof(MainWindowViewModel.StatusBanner):
                    _status.SetResting(_vm.StatusBanner);
                    break;
                case nameof(MainWindowViewModel.IsLoading):
                    SyncScreen();
                    break;
                // A change in the hard block refreshes the recent menu and the editor's read-only
                // state, then tries to open any queued files.
                case nameof(MainWindowViewModel.IsHardBlocked):
                    RefreshRecentMenu();
                    UpdateEditorReadOnly();
                    _ = OpenPendingAsync();
                    break;
                // Only the front window updates its cloud control.
                case nameof(MainWindowViewModel.CloudButtonLabel) or nameof(MainWindowViewModel.CloudState):
                    if (IsFrontWindow) SyncCloudControl();
                    break;
                case nameof(MainWindowViewModel.IsTrialChipVisible) or nameof(MainWindowViewModel.TrialRemaining):
                    SyncTrialChip();
                    break;
            }
        });
    }

    /// <summary>
    /// Sets the resting status, the version label, the trial chip and the screen once from the view
    /// model's current state.
    /// </summary>
    private void SyncFromVm()
    {
        _status.SetResting(_vm.StatusBanner);
        _versionText.SetText("v" + Markdly.Utilities.Constants.Version);
        SyncTrialChip();
        SyncScreen();
    }

    /// The status-bar trial chip follows the view model: shown while it asks for it (never in
    /// full screen), with its screens and remaining time kept current.
    private void SyncTrialChip()
    {
        // Returns early until both the chip and its banner have been built.
        if (_trialChip is null || _trialBanner is null) return;
        bool visible = _vm.IsTrialChipVisible;
        _trialBanner.SetVisible(visible && !_isFullScreen);
        if (!visible) return;
        ResolvedOfferScreens? screens = _vm.TrialChipScreens;
        // The chip's screens are replaced only when their Source differs, so repeated updates with
        // the same source keep the existing screens.
        if (screens is not null && (_trialChip.Screens is null || _trialChip.Screens.Source != screens.Source))
            _trialChip.Screens = screens;
        _trialChip.UpdateRemaining(_vm.TrialRemaining);
    }

    private void SyncScreen()
    {
        // Only the first window follows the shell's screens; other windows sync on their own.
        if (!IsFirstWindow) { SyncAnotherWindowScreen(); return; }
        // ComeBack runs whenever the window is loading or showing a screen other than the editor.
        if (_vm.IsLoading || _vm.Screen != ShellScreen.Editor)
            ComeBack();
        if (_vm.IsLoading) { _stack.SetVisibleChildName("loading"); return; }
        _stack.SetVisibleChildName("content");
        // The editor and every overlay live in one transition frame.
        if (_vm.Screen == ShellScreen.Editor) { ShowEditorInHost(); UpdateEditorReadOnly(); OnEditorRevealed(); }
        else { ShowOverlayInHost(_vm.OverlayViewModel); }
    }

    private void ShowEditorInHost()
    {
        // Forgetting the overlay view model as well means a later return to the same overlay
        // builds a new view.
        if (_currentOverlayView is not null) { _contentHost.Remove(_currentOverlayView); _currentOverlayView = null; _currentOverlayVm = null; }
        if (_editorShell is not null && _editorShell.GetParent() is null) _contentHost.Append(_editorShell);
    }

    private void ShowOverlayInHost(object overlayVm)
    {
        // The same view-model object with its view still present means there is nothing to
        // rebuild.
        if (ReferenceEquals(overlayVm, _currentOverlayVm) && _currentOverlayView is not null) return;
        _currentOverlayVm = overlayVm;
        if (_editorShell is not null && _editorShell.GetParent() is not null) _contentHost.Remove(_editorShell);
        if (_currentOverlayView is not null) { _contentHost.Remove(_currentOverlayView); _currentOverlayView = null; }
        // An unknown view-model type gives no view, leaving the host empty after the editor is
        // removed.
        _currentOverlayView = overlayVm switch
        {
            WelcomeViewModel w => new MarkdlyWelcomeView(w),
            SignInViewModel s => new MarkdlySignInView(s),
            MoneySurfaceViewModel m => BuildMoneyView(m),
            SettingsViewModel sv => new SettingsView(sv, () => this),
            _ => null,
        };
        if (_currentOverlayView is not null) _contentHost.Append(_currentOverlayView);
    }

    /// The money screen sizes the window for its current step and resizes it whenever the
    /// step changes.
    private Widget BuildMoneyView(MoneySurfaceViewModel money)
    {
        // Sizes for the current step at once, then again on each Step change, posted to the UI
        // thread.
        ApplyMoneyStepSize(money.Step);
        money.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MoneySurfaceViewModel.Step))
                UiDispatcher.Post(() => ApplyMoneyStepSize(money.Step));
        };
        return new MarkdlyMoneyView(money);
    }

    private void ApplyStepSize(ShellScreen screen)
    {
        // Settings shares the editor's size class; a size class already applied is left alone.
        ShellScreen? sizeClass = screen switch
        {
            ShellScreen.Welcome => ShellScreen.Welcome,
            ShellScreen.SignIn => ShellScreen.SignIn,
            ShellScreen.Money => ShellScreen.Money,
            ShellScreen.Editor or ShellScreen.Settings => ShellScreen.Editor,
            _ => null,
        };
        // Only a non-null class equal to the applied one is skipped; a null class always falls
        // through to the default case below.
        if (sizeClass is not null && sizeClass == _appliedSizeClass) return;
        _appliedSizeClass = sizeClass;
        try
        {
            (double waW, double waH) = WorkArea();
            OfferWindowSize size;
            switch (sizeClass)
            {
                case ShellScreen.Welcome:
                    size = LanvabexOfferWindowSizer.Preferred(waW, waH, OfferWindowStep.Welcome);
                    break;
                case ShellScreen.SignIn:
                    size = LanvabexOfferWindowSizer.Preferred(waW, waH, OfferWindowStep.SignIn);
                    break;
                case ShellScreen.Money:
                    size = MoneySize(waW, waH, (_vm.OverlayViewModel as MoneySurfaceViewModel)?.Step);
                    break;
                default:
                    // The default case covers Editor, Settings and a null class, so unknown
                    // screens are also shown at the editor size.
                    ShowAtEditorSize(waW, waH);
                    return;
            }
            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        }
        catch { }
    }

    /// Sizes the window for the editor when onboarding asks for it, unless the editor size
    /// class is already applied.
    private void EnsureEditorSize()
    {
        // Uses the same applied-class record as ApplyStepSize, so a later Editor or Settings
        // screen change does not size the window again.
        if (_appliedSizeClass == ShellScreen.Editor) return;
        _appliedSizeClass = ShellScreen.Editor;
        try
        {
            (double waW, double waH) = WorkArea();
            ShowAtEditorSize(waW, waH);
        }
        catch { }
    }

    private void ShowAtEditorSize(double workAreaWidth, double workAreaHeight)
    {
        OfferWindowSize size = EditorWindowSize.For(workAreaWidth, workAreaHeight);
        int width = (int)Math.Round(size.Width), height = (int)Math.Round(size.Height);
        // The decision is taken before SetDefaultSize, comparing the current size: a mapped 900 by
        // 600 window given 1100 by 700 is re-centred, while an unmapped window never is.
        bool recentre = GetMapped() && (GetWidth() != width || GetHeight() != height);
        SetDefaultSize(width, height);
        // A window already on screen is re-centred when its size changes.
        if (recentre) WindowCentring.Centre(this, width, height);
    }

    /// The offer, error and return steps use the choosing size; every other step uses the
    /// payment-details size.
    private static OfferWindowSize MoneySize(double waW, double waH, MoneyStep? step) => LanvabexOfferWindowSizer.Preferred(waW, waH,
        step is MoneyStep.Offers
            ? OfferWindowStep.Offer
            : OfferWindowStep.Chooser);

    /// <summary>
    /// Unlike ApplyStepSize there is no applied-class check, so every step change sets the default
    /// size again.
    /// </summary>
    private void ApplyMoneyStepSize(MoneyStep step)
    {
        try
        {
            (double waW, double waH) = WorkArea();
            OfferWindowSize size = MoneySize(waW, waH, step);
            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        }
        catch { }
    }

    /// The work area to size against: the monitor showing this window, else the first monitor,
    /// else the window's own size.
    private (double width, double height) WorkArea() => WorkAreaChoice.Choose(
        () =>
        {
            Surface? surface = GetSurface();
            Rectangle? geometry = surface is null ? null : GetDisplay()?.GetMonitorAtSurface(surface)?.Geometry;
            return geometry is null ? null : (geometry.Width, geometry.Height);
        },
        () =>
        {
            var monitors = GetDisplay()?.GetMonitors();
            Rectangle? geometry = monitors is not null && monitors.GetNItems() > 0u ? (monitors.GetObject(0U) as Gdk.Monitor)?.Geometry : null;
            return geometry is null ? null : (geometry.Width, geometry.Height);
        },
        () => (GetWidth(), GetHeight()));
}
