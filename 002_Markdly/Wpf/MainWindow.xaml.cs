using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.Utilities;
using Markdly.Views;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace Markdly;

/// <summary>
/// The main window's own half (its XAML beside it): the document sessions, the source editor and
/// preview, the cloud status, the guided first run, and what the App, the Settings window and Review
/// Mode ask of it. <c>MainWindow.cs</c> and <c>MainWindow.Cloud.cs</c> are the other parts.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<DocumentSession> _sessions = new();
    private DocumentSession? _activeSession;
    /// <summary>Each session's last cloud outcome, shown while that session is active.</summary>
    private readonly Dictionary<DocumentSession, string> _cloudReports = new();
    private readonly MarkdlyOnboardingHost? _onboardingHost;
    private OnboardingFlow? _flow;
    private CancellationTokenSource? _readTimeoutCts;
    /// <summary>The guided run's onboarding pass request; a cloud push waits on it (bounded).</summary>
    private Task? _onboardingPassRequest;
    private bool _firstCloudUploadFired;
    private bool _experienceRunning;
    /// <summary>The sign-in or offers sheet standing over this window, if any.</summary>
    private LoginFirstOnboardingWindow? _sheet;
    private bool _switchingSession;

    private static App CurrentApp => (App)Application.Current;

    private static AppSettings Settings => CurrentApp.Settings;

    public MainWindow()
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        _onboardingHost = new MarkdlyOnboardingHost(OnboardingLayer, this, OfferTheme.For("markdly"))
        {
            ContinueRequested = () => _flow?.Advance(),
            ShowsContinueAtStart = context => MarkdlyExperience.ShowsContinueImmediately(context.Step.Id),
        };
        TabStrip.ItemsSource = _sessions;
        EditorTextBox.TextChanged += OnEditorTextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        Activated += (_, _) =>
        {
            s_frontOrder.Remove(this);
            s_frontOrder.Insert(0, this);
        };
        StateChanged += (_, _) => MarkdlyReviewContext.Shared.Refresh();
        Loaded += OnLoaded;
        Closed += OnClosed;
        s_windows.Add(this);
        ApplyEditorPreferences();
        SelectViewMode(Settings.ViewMode);
        var first = new DocumentSession(new TextDocument());
        _sessions.Add(first);
        SelectSession(first);
    }

    /// <summary>Set by the App when the launch routed into the guided first run.</summary>
    internal bool RunExperienceOnLoad { get; init; }

    /// <summary>Whether a document is open (the diagnostic stats' open-document count).</summary>
    public bool HasOpenDocument => _activeSession is not null;

    /// <summary>Every open main window.</summary>
    internal static IReadOnlyList<MainWindow> DocumentWindows => s_windows.ToList();

    /// <summary>What a second launch surfaces: a sheet standing over the window, else the window.</summary>
    internal Window ForegroundTarget => (Window?)_sheet ?? this;

    /// <summary>
    /// The cover inputs for Review Mode, across every window, in <see cref="ReviewModeCover.IsCovered"/>'s
    /// order: a window shown (the launch gate routed), a sheet standing, a first run underway, the
    /// account hard-blocked, a window full screen.
    /// </summary>
    internal static (bool LaunchGateRouted, bool MoneySurfaceStanding, bool FirstRunUnderway, bool HardBlocked, bool FullScreen) ReviewCoverFacts()
    {
        var windows = s_windows.Where(w => w.IsLoaded).ToList();
        return (windows.Count > 0,
            windows.Any(w => w._sheet is not null),
            windows.Any(w => w._experienceRunning),
            (Application.Current as App)?.Paywall?.IsHardBlocked ?? true,
            windows.Any(w => w.WindowStyle == WindowStyle.None && w.WindowState == WindowState.Maximized));
    }

    /// <summary>The context lines a review of this window carries: the view mode and the document's name.</summary>
    internal IReadOnlyList<TaldaTo.ReviewMode.ReviewContextLine> ReviewContextLines()
        => ReviewModeCover.ContextLines(CurrentViewMode, _activeSession?.FilePath, _activeSession?.Title ?? "", false, false);

    /// <summary>Files a later launch handed over: each opens in its own tab.</summary>
    internal void OpenHandedFiles(IReadOnlyList<string> files)
    {
        foreach (var file in files) OpenFile(file);
    }

    /// <summary>The app came back to the foreground: a standing sheet re-checks the account.</summary>
    internal void NoteAppResumed() => _sheet?.NoteAppResumed();

    /// <summary>Settings changed an editor preference: the editor re-reads them.</summary>
    public void ApplyEditorPreferences()
    {
        EditorTextBox.FontSize = Settings.EditorFontSize;
        EditorTextBox.WordWrap = Settings.WordWrapEnabled;
        EditorTextBox.EnableSyntaxHighlighting(() => Settings.SyntaxHighlightEnabled);
        EditorTextBox.RefreshHighlighting();
    }

    /// <summary>Settings changed the preview's look (theme, custom CSS): the preview renders again.</summary>
    public void RefreshPreviewExternally() => _ = RenderPreviewAsync();

    /// <summary>Opens the offers as a sheet over this window, reached from <paramref name="origin"/>.</summary>
    public void ShowOffersSheet(OffersOrigin origin) => ShowSheet(LoginFirstOnboardingWindow.Step.Offers, origin);

    public void SetStatus(string message) => StatusText.Text = message;

    private string CurrentViewMode => ViewPreviewButton.IsChecked == true ? ViewModeNames.Visual
        : ViewEditorButton.IsChecked == true ? ViewModeNames.Markdown
        : ViewModeNames.Split;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        MarkdlyReviewMode.Attach(this);
        RegisterOnboardingAnchor(MarkdlyExperience.EditorAnchorId, EditorTextBox, () => MarkdlyExperience.CornerRadiusFor(MarkdlyExperience.EditorAnchorId));
        RegisterOnboardingAnchor(MarkdlyExperience.BoldAnchorId, BoldButton, () => MarkdlyExperience.CornerRadiusFor(MarkdlyExperience.BoldAnchorId));
        RegisterOnboardingAnchor(MarkdlyExperience.PreviewAnchorId, ViewPreviewButton, () => MarkdlyExperience.CornerRadiusFor(MarkdlyExperience.PreviewAnchorId));
        RegisterOnboardingAnchor(MarkdlyExperience.SplitAnchorId, ViewSplitButton, () => MarkdlyExperience.CornerRadiusFor(MarkdlyExperience.SplitAnchorId));
        RegisterOnboardingAnchor(MarkdlyExperience.CloudAnchorId, CloudButton, () => MarkdlyExperience.CornerRadiusFor(MarkdlyExperience.CloudAnchorId));
        var app = CurrentApp;
        if (app.PendingFilePath is { } pending) OpenFile(pending);
        OpenHandedFiles(app.TakeHeldFiles());
        MarkdlyReviewContext.Shared.Refresh();
        if (RunExperienceOnLoad) await RunExperienceAsync();
        app.EmitAppLandedOnce(app.TaldaToObserver?.Manager.AccessState ?? TaldaTo.Onboarding.AccessState.Unknown);
        await app.AskErrorReportChoiceAgainIfNeededAsync(this);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        s_windows.Remove(this);
        s_frontOrder.Remove(this);
        _readTimeoutCts?.Cancel();
        _onboardingHost?.Dismiss();
        if (s_windows.Count == 0)
        {
            McpIntegrationService.ClearOpenDocument();
            CurrentApp.NoteLastDocumentWindowClosed();
        }
        MarkdlyReviewContext.Shared.Refresh();
    }

    /// <summary>The guided first run on the welcome document; the cloud step's onboarding pass is asked for first.</summary>
    private async Task RunExperienceAsync()
    {
        var observer = CurrentApp.TaldaToObserver;
        if (observer?.Storage is not { } storage || _onboardingHost is null) return;
        _onboardingPassRequest = CloudStepPass.Start(
            ct => observer.Manager.RequestOnboardingPassAsync(null, ct), CancellationToken.None,
            ex => MarkdlyDiagnosticLog.Warn("onboarding", "The onboarding pass request failed (non-fatal).", ex));
        _experienceRunning = true;
        MarkdlyReviewContext.Shared.Refresh();
        try
        {
            _flow = await OnboardingFlow.CreateAsync(MarkdlyExperience.Config(), _onboardingHost,
                new OnboardingSignals(), observer.Manager, storage).ConfigureAwait(true);
            OpenWelcomeDocument();
            var readTimeout = new CancellationTokenSource();
            _readTimeoutCts = readTimeout;
            _ = DriveEmptyStartupTutorialAsync(readTimeout);
            await _flow.RunAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("onboarding", "The guided experience did not finish.", ex);
        }
        finally
        {
            _readTimeoutCts?.Cancel();
            _readTimeoutCts = null;
            _experienceRunning = false;
            MarkdlyReviewContext.Shared.Refresh();
        }
        await CurrentApp.Onboarding.ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>The embedded welcome document in a tab of its own, its Bold word selected for the first step.</summary>
    private void OpenWelcomeDocument()
    {
        var text = "";
        using (var stream = typeof(MarkdownRenderer).Assembly.GetManifestResourceStream("Markdly.Assets.Welcome.md"))
            if (stream is not null) text = new StreamReader(stream).ReadToEnd();
        var session = new DocumentSession(new TextDocument(text)) { IsWelcome = true };
        _sessions.Add(session);
        SelectSession(session);
        if (WelcomeWordSelection.FindBoldWord(text) is { } word)
            EditorTextBox.Select(word.Start, word.Length);
    }

    private void OpenFile(string path)
    {
        if (_sessions.FirstOrDefault(s => string.Equals(s.FilePath, path, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            SelectSession(open);
            return;
        }
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("file_open", "A handed file could not be read.", ex);
            SetStatus($"Couldn't open {Path.GetFileName(path)}.");
            return;
        }
        var session = new DocumentSession(new TextDocument(text), path) { CloudBinding = CloudLibraryIndex.Shared.TryGet(path) };
        _sessions.Add(session);
        SelectSession(session);
    }

    /// <summary>Makes <paramref name="session"/> the one the editor, title, word count and cloud status show.</summary>
    private void SelectSession(DocumentSession session)
    {
        if (_activeSession is { } previous) previous.IsSelected = false;
        _activeSession = session;
        session.IsSelected = true;
        _switchingSession = true;
        try
        {
            EditorTextBox.Document = session.Document;
            TabStrip.SelectedItem = session;
        }
        finally
        {
            _switchingSession = false;
        }
        CloudStatusText.Text = _cloudReports.GetValueOrDefault(session, "");
        CloudButton.IsEnabled = !session.CloudBusy;
        CloudButton.Content = session.CloudBinding is null ? "Add to Cloud" : "Save to Cloud";
        UpdateTitle();
        UpdateWordCount();
        PublishMcpDocument();
        _ = RenderPreviewAsync();
    }

    /// <summary>Puts <paramref name="text"/> in the session's buffer; false when it already held it.</summary>
    private bool ReplaceSessionText(DocumentSession session, string text)
    {
        if (string.Equals(session.Document.Text, text, StringComparison.Ordinal)) return false;
        if (ReferenceEquals(session, _activeSession)) EditorTextBox.ReplaceAllText(text);
        else session.Document.Text = text;
        return true;
    }

    private void UpdateTitle()
        => Title = _activeSession is { } session ? (session.IsDirty ? "• " : "") + session.Title + " — Markdly" : "Markdly";

    private void UpdateWordCount()
    {
        // Runs of whitespace count once; an empty document gives "0 words".
        var words = (EditorTextBox.Text ?? "").Split([' ', '\t', '\n', '\r', '\f', '\v'], StringSplitOptions.RemoveEmptyEntries).Length;
        WordCountText.Text = words == 1 ? "1 word" : $"{words} words";
    }

    /// <summary>The session's cloud outcome, shown while it is the active one.</summary>
    private void ReportCloud(DocumentSession session, string message)
    {
        _cloudReports[session] = message;
        if (ReferenceEquals(session, _activeSession)) CloudStatusText.Text = message;
    }

    private void SetCloudBusy(DocumentSession session, bool busy)
    {
        session.CloudBusy = busy;
        if (ReferenceEquals(session, _activeSession)) CloudButton.IsEnabled = !busy;
    }

    /// <summary>A file's binding goes to the cloud index; an unsaved document keeps it on its session.</summary>
    private static void PersistCloudBindingFor(DocumentSession session)
    {
        if (!string.IsNullOrEmpty(session.FilePath) && session.CloudBinding is { } binding)
            CloudLibraryIndex.Shared.Set(session.FilePath, binding);
    }

    private void ForgetCloudBindingFor(DocumentSession session)
    {
        var docId = session.CloudBinding?.DocId;
        session.CloudBinding = null;
        if (!string.IsNullOrEmpty(docId)) CloudLibraryIndex.Shared.RemoveByDocId(docId);
        if (ReferenceEquals(session, _activeSession)) CloudButton.Content = "Add to Cloud";
    }

    /// <summary>The server's copy becomes the session's binding, synced at the uploaded text.</summary>
    private void AdoptCloudDocument(DocumentSession session, CloudLibraryService.CloudDocument document, string content)
    {
        session.CloudBinding = new CloudIndexEntry
        {
            DocId = document.Id,
            Version = document.Version,
            ContentSha256 = document.ContentSha256 ?? CloudLibraryService.Sha256Hex(content),
            SyncedAt = DateTime.UtcNow,
        };
        if (!string.IsNullOrWhiteSpace(document.Title)) session.CloudTitle = document.Title;
        PersistCloudBindingFor(session);
        if (ReferenceEquals(session, _activeSession)) CloudButton.Content = "Save to Cloud";
    }

    /// <summary>Decrypted text never leaves this computer.</summary>
    private bool RefuseIfEncrypted(DocumentSession session)
    {
        if (!session.BufferFromEncryptedSource) return false;
        ReportCloud(session, "Encrypted documents can't be added to the cloud yet.");
        return true;
    }

    /// <summary>The active document for the MCP integration; decrypted text is never published.</summary>
    private void PublishMcpDocument()
    {
        if (_activeSession is not { } session || session.BufferFromEncryptedSource)
        {
            McpIntegrationService.ClearOpenDocument();
            return;
        }
        McpIntegrationService.PublishOpenDocument(Settings.McpWriteAccessEnabled,
            string.IsNullOrEmpty(session.FilePath) ? null : session.FilePath, session.Document.Text);
    }

    /// <summary>
    /// The account surface for a cloud action the account refused: sign-in when signed out, the offers
    /// otherwise. True when the account now has access, so the action is tried again.
    /// </summary>
    private bool OfferExistingAccountSurface()
    {
        var signedIn = Settings.IsSignedIn;
        ShowSheet(signedIn ? LoginFirstOnboardingWindow.Step.Offers : LoginFirstOnboardingWindow.Step.AccountAwareSignIn,
            OffersOrigin.InApp);
        return Settings.IsSignedIn && CurrentApp.Paywall?.IsUnlocked == true;
    }

    /// <summary>The guided step's Continue is offered (the welcome document has been read long enough).</summary>
    private void ShowStepContinue() => _onboardingHost?.ShowContinueOnCurrentStep();

    private void ShowSheet(LoginFirstOnboardingWindow.Step step, OffersOrigin origin)
    {
        if (_sheet is not null) return;
        var sheet = new LoginFirstOnboardingWindow { StartStep = step, Owner = this };
        sheet.SetOffersOrigin(origin);
        _sheet = sheet;
        MarkdlyReviewContext.Shared.Refresh();
        try { sheet.ShowDialog(); }
        finally
        {
            _sheet = null;
            MarkdlyReviewContext.Shared.Refresh();
        }
        if (sheet.QuitRequested) Application.Current.Shutdown();
    }

    private async Task RenderPreviewAsync()
    {
        if (_activeSession is not { } session || PreviewColumn.Width.Value == 0) return;
        var theme = CurrentApp.ThemeService;
        var html = MarkdownRenderer.RenderDocument(session.Document.Text, theme?.ExtraCss(),
            MarkdownRenderer.ColorSchemeFor(Settings.AppearanceMode),
            Path.GetDirectoryName(session.FilePath));
        try
        {
            await PreviewWebView.EnsureCoreWebView2Async().ConfigureAwait(true);
            PreviewWebView.NavigateToString(html);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("preview", "The preview could not be shown.", ex);
        }
    }

    private void OnEditorTextChanged(object? sender, EventArgs e)
    {
        if (_switchingSession || _activeSession is not { } session) return;
        session.IsDirty = true;
        UpdateTitle();
        UpdateWordCount();
        PublishMcpDocument();
        _ = RenderPreviewAsync();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        MarkdlyReviewMode.ForwardFromWebView(this, e);
        if (!e.Handled && e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ApplyBold();
            e.Handled = true;
        }
    }

    private void Bold_Click(object sender, RoutedEventArgs e) => ApplyBold();

    private void ApplyBold()
    {
        var result = MarkdownFormatter.Apply(EditorTextBox.Text, EditorTextBox.SelectionStart, EditorTextBox.SelectionLength, MarkdownFormatAction.Bold);
        EditorTextBox.ReplaceAllText(result.NewText);
        EditorTextBox.Select(result.NewSelectionStart, result.NewSelectionLength);
        _flow?.Signals.Fire(MarkdlyExperience.BoldSignal);
    }

    private void ViewMode_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string mode }) return;
        EditorColumn.Width = mode == ViewModeNames.Visual ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        PreviewColumn.Width = mode == ViewModeNames.Markdown ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        _ = RenderPreviewAsync();
        if (MarkdlyExperience.SignalForViewMode(mode) is { } signal) _flow?.Signals.Fire(signal);
    }

    private void SelectViewMode(string mode)
    {
        var button = mode == ViewModeNames.Visual ? ViewPreviewButton
            : mode == ViewModeNames.Markdown ? ViewEditorButton
            : ViewSplitButton;
        button.IsChecked = true;
    }

    private void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_switchingSession && TabStrip.SelectedItem is DocumentSession session && !ReferenceEquals(session, _activeSession))
            SelectSession(session);
    }

    private void Cloud_Click(object sender, RoutedEventArgs e) => _ = PushToCloudAsync();

    private void Settings_Click(object sender, RoutedEventArgs e)
        => new SettingsWindow { Owner = this }.ShowDialog();
}
