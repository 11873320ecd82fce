/*
 * Holds the state behind the Settings window, reading starting values from the composition's
 * settings, autostart, updater and transcript history, and writing each toggle change back through
 * those same objects. The constructor subscribes to orchestrator state changes, staged-update
 * notices and subscription changes, and Detach removes all three handlers and closes any open
 * level probe. The microphone test is a start, poll and stop cycle around the audio layer's level
 * probe, with the window's timer calling PollMicrophoneTest on each tick. The account pane and
 * account cards come from two static, pure derivation methods fed by the auth and subscription
 * singletons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SayCopyPaste;
using SayCopyPaste.Core;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;
using SayCopyPaste.Update;

namespace SayCopyPaste.ViewModels;

/// <summary>
/// Drives the Settings window: live status off <see cref="Composition.StateChanged"/>, settings toggles, the clipboard test.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The shared application object; every settings write, audio probe, tray refresh and update
    /// action goes through it.
    /// </summary>
    private readonly Composition _composition;
    /// <summary>
    /// Set when a sign-out begins so a second SignOutAsync call returns at once instead of running
    /// alongside the first.
    /// </summary>
    private bool _signingOut;

    /// <summary>
    /// Every HotkeyChoice value, in the order the enum declares them, for the hotkey picker.
    /// </summary>
    public HotkeyChoice[] HotkeyOptions { get; } = (HotkeyChoice[])Enum.GetValues(typeof(HotkeyChoice));

    public MainWindowViewModel(Composition composition)
    {
        _composition = composition;

        // The beta flag is resolved from settings together with whether the installed build is a
        // prerelease, rather than read straight from settings.
        _betaUpdatesEnabled = composition.Settings.ResolveBetaUpdates(composition.Updates.InstalledIsPrerelease);
        // These assign the backing fields, not the properties, so construction raises no change
        // notifications and runs none of the setters' save, autostart or analytics side effects.
        _launchAtLogin = composition.Autostart.IsEnabled;
        _selectedHotkey = composition.Settings.Current.Hotkey;
        _saveDictationsEnabled = TranscriptHistory.Instance.IsSavingEnabled;
        _analyticsEnabled = !composition.Settings.Current.AnalyticsOptOut;

        // Each subscription here is matched in Detach; until then the composition and updater hold
        // references to this view model and keep calling it.
        _composition.StateChanged += OnStateChanged;
        _composition.Updates.UpdateAvailable += OnUpdateAvailable;

        SubscriptionService.Instance.Changed += OnEntitlementChanged;
        // Fills AccountStatus, the three visibility flags and AccountCards before the window first
        // binds, overwriting the field defaults below.
        RefreshAccountStatus();
    }

    public string AppName => "SayCopyPaste";
    public string VersionLabel => $"Version {Constants.Version}";
    public string Tagline => "Hold to talk. Release to paste.";

    public IClipboardWriter Clipboard => _composition.Clipboard;
    public DictationOrchestrator Orchestrator => _composition.Orchestrator;

    /// <summary>
    /// The update button is offered only when the updater reports an installed copy.
    /// </summary>
    public bool CanCheckForUpdates => _composition.Updates.IsInstalled;

    public void Quit() => _composition.Quit();

    private string _status = "Ready";
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    private bool _hasStagedUpdate;
    public bool HasStagedUpdate
    {
        get => _hasStagedUpdate;
        private set
        {
            // UpdateActionLabel is derived from this value, so its change is raised too, but only
            // when SetField reports an actual change.
            if (SetField(ref _hasStagedUpdate, value)) OnPropertyChanged(nameof(UpdateActionLabel));
        }
    }

    private string? _stagedVersion;
    public string? StagedVersion
    {
        get => _stagedVersion;
        private set
        {
            if (SetField(ref _stagedVersion, value)) OnPropertyChanged(nameof(UpdateActionLabel));
        }
    }

    /// <summary>
    /// For example, staged with StagedVersion "1.2.0" gives "Restart to update to 1.2.0", staged
    /// with a null or empty version gives "Restart to update", and not staged gives "Check for
    /// updates".
    /// </summary>
    public string UpdateActionLabel => HasStagedUpdate
        ? (StagedVersion is { Length: > 0 } v ? $"Restart to update to {v}" : "Restart to update")
        : "Check for updates";

    private void OnUpdateAvailable(object? sender, UpdateInfo info)
    {
        // Ready to apply, already on disk — swaps the button before anyone has asked for one.
        StagedVersion = info.Version;
        HasStagedUpdate = true;
        Status = $"Update {info.Version} downloaded — restart SayCopyPaste to finish updating.";
    }

    private string _accountStatus = "Not signed in";
    public string AccountStatus { get => _accountStatus; private set => SetField(ref _accountStatus, value); }

    /// <summary>
    /// These defaults only last until the constructor's RefreshAccountStatus; a signed-out
    /// derivation then sets upgrade to hidden even though it starts true here.
    /// </summary>
    private bool _signInVisible = true;
    public bool SignInVisible { get => _signInVisible; private set => SetField(ref _signInVisible, value); }

    private bool _signOutVisible;
    public bool SignOutVisible { get => _signOutVisible; private set => SetField(ref _signOutVisible, value); }

    private bool _upgradeVisible = true;
    public bool UpgradeVisible { get => _upgradeVisible; private set => SetField(ref _upgradeVisible, value); }

    private HotkeyChoice _selectedHotkey;
    public HotkeyChoice SelectedHotkey
    {
        get => _selectedHotkey;
        set
        {
            // Reselecting the current hotkey stops here, so settings are not rewritten and the
            // hotkey is not rebound; otherwise it saves, rebinds the orchestrator, then rebuilds
            // the tray menu.
            if (!SetField(ref _selectedHotkey, value)) return;
            _composition.Settings.Current.Hotkey = value;
            _composition.Settings.Save();
            _composition.Orchestrator.UpdateHotkey(value);
            _composition.RefreshTrayMenu();
        }
    }

    /// <summary>Empty (only "System default") when no sound server answers the device listing.</summary>
    public IReadOnlyList<AudioInputDevice> MicrophoneDevices()
    {
        // Only InvalidOperationException is turned into an empty list; any other exception from
        // enumeration propagates to the caller.
        try { return _composition.Audio.EnumerateInputDevices(); }
        catch (InvalidOperationException) { return []; }
    }

    public string? SelectedMicrophoneId
    {
        get => _composition.Settings.Current.PreferredInputDevice;
        set
        {
            // null or empty selects "System default": we remember NO explicit preference rather than a remembered system default.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            // The comparison uses the normalized value, so choosing an empty or whitespace id
            // while no preference is stored causes no save and no analytics event.
            if (_composition.Settings.Current.PreferredInputDevice == normalized) return;
            _composition.Settings.Current.PreferredInputDevice = normalized;
            _composition.Settings.Save();

            // Takes effect on the next capture; an in-flight dictation keeps the microphone it started with.
            _composition.Audio.PreferredDeviceId = normalized;
            // Only whether a specific device was chosen is tracked, never the device id itself.
            Analytics.Track("mic_changed", new Dictionary<string, object?> { ["explicit"] = normalized is not null });
        }
    }

    /// <summary>The test microphone meter. It polls, never pushes — see <see cref="MicrophoneTestModel"/>.</summary>
    public MicrophoneTestModel MicrophoneTest { get; } = new();

    /// <summary>Raised whenever <see cref="MicrophoneTest"/> changes, so the Settings window can repaint.</summary>
    public event Action? MicrophoneTestChanged;

    public void ToggleMicrophoneTest()
    {
        if (MicrophoneTest.IsRunning) StopMicrophoneTest();
        else StartMicrophoneTest();
    }

    public void StartMicrophoneTest()
    {
        // A second start while running is ignored, so only one level probe is opened.
        if (MicrophoneTest.IsRunning) return;

        // When the probe cannot start, the model goes straight to its failure state with the audio
        // layer's last failure detail, and no "mic_tested" event is recorded.
        if (!_composition.Audio.StartLevelProbe())
        {
            MicrophoneTest.Fail(_composition.Audio.LastCaptureFailureDetail);
            MicrophoneTestChanged?.Invoke();
            return;
        }

        MicrophoneTest.Start(null);
        Analytics.Track("mic_tested", new Dictionary<string, object?>
        {
            ["explicit"] = SelectedMicrophoneId is { Length: > 0 },
        });
        MicrophoneTestChanged?.Invoke();
    }

    public void StopMicrophoneTest()
    {
        // The probe is stopped before the IsRunning check, so Detach and other callers close the
        // audio probe even when the model has already left its running state.
        _composition.Audio.StopLevelProbe();
        if (!MicrophoneTest.IsRunning) return;

        MicrophoneTest.Stop();
        MicrophoneTestChanged?.Invoke();
    }

    /// <summary>Called by the window's repaint timer while the test runs: reads the level and applies the three-exit hierarchy.</summary>
    public void PollMicrophoneTest()
    {
        // The checks run in priority order, recording before a dead probe before the safety
        // timeout before a normal reading, and the first that applies returns.
        if (!MicrophoneTest.IsRunning) return;
        var audio = _composition.Audio;

        // A dictation arriving mid-test is the one thing that must not wait on the user.
        if (audio.IsRecording)
        {
            InterruptMicrophoneTest();
            return;
        }

        // The probe did not come up, so show why.
        if (!audio.IsProbing)
        {
            audio.StopLevelProbe();
            MicrophoneTest.Fail(audio.LastCaptureFailureDetail);
            MicrophoneTestChanged?.Invoke();
            return;
        }

        // The deadline is judged inside MicrophoneTestModel against the current UTC time; this
        // method only acts on its answer.
        if (MicrophoneTest.SafetyStopDue(DateTime.UtcNow))
        {
            audio.StopLevelProbe();
            MicrophoneTest.TimeOut();
            MicrophoneTestChanged?.Invoke();
            return;
        }

        // The normal tick feeds the current level into the model and asks the window to repaint.
        MicrophoneTest.Observe(audio.CurrentLevel);
        MicrophoneTestChanged?.Invoke();
    }

    /// <summary>
    /// The Preferred microphone picker changed. A running test restarts on the new selection; otherwise the shown verdict
    /// describes the old microphone, so it is cleared.
    /// </summary>
    public void OnMicrophoneDeviceChanged()
    {
        if (MicrophoneTest.IsRunning)
        {
            // The probe is stopped and the model reset before StartMicrophoneTest, because that
            // method returns early while IsRunning is true and would otherwise skip the restart.
            _composition.Audio.StopLevelProbe();
            MicrophoneTest.Reset();
            StartMicrophoneTest();
            return;
        }

        MicrophoneTest.Reset();
        MicrophoneTestChanged?.Invoke();
    }

    private void InterruptMicrophoneTest()
    {
        // OnStateChanged calls this on every Recording state, so with no test running it must do
        // nothing.
        if (!MicrophoneTest.IsRunning) return;
        _composition.Audio.StopLevelProbe();
        MicrophoneTest.Interrupt("Test stopped because a dictation started. Run it again when you're finished.");
        MicrophoneTestChanged?.Invoke();
    }

    private bool _betaUpdatesEnabled;
    public bool BetaUpdatesEnabled
    {
        get => _betaUpdatesEnabled;
        set
        {
            if (!SetField(ref _betaUpdatesEnabled, value)) return;
            _composition.Settings.Current.BetaUpdatesEnabled = value;
            // Marks the beta choice as made by the user, alongside the value itself, in the same
            // save.
            _composition.Settings.Current.BetaUpdatesDecided = true;
            _composition.Settings.Save();
            Analytics.Track("beta_updates_setting_changed", new Dictionary<string, object?> { ["enabled"] = value });
            // The updater is rebuilt only after the new settings are saved.
            _composition.Updates.RecreateOnChannel();
        }
    }

    private bool _launchAtLogin;
    public bool LaunchAtLogin
    {
        get => _launchAtLogin;
        set
        {
            if (!SetField(ref _launchAtLogin, value)) return;
            // Autostart is changed before settings are saved; if SetEnabled throws, the field has
            // already changed but the settings file has not.
            _composition.Autostart.SetEnabled(value);
            _composition.Settings.Current.LaunchAtLogin = value;
            _composition.Settings.Save();
        }
    }

    private bool _saveDictationsEnabled;
    public bool SaveDictationsEnabled
    {
        get => _saveDictationsEnabled;
        set
        {
            if (!SetField(ref _saveDictationsEnabled, value)) return;
            // This switch lives in TranscriptHistory rather than in Settings, so no Settings.Save
            // is needed.
            TranscriptHistory.Instance.SetSavingEnabled(value);
        }
    }

    private bool _analyticsEnabled;
    public bool AnalyticsEnabled
    {
        get => _analyticsEnabled;
        set
        {
            if (!SetField(ref _analyticsEnabled, value)) return;
            // Settings store an opt-out, so the flag is inverted: enabling analytics writes false.
            _composition.Settings.Current.AnalyticsOptOut = !value;
            _composition.Settings.Save();
        }
    }

    private string? _restoreStatus;
    public string? RestoreStatus
    {
        get => _restoreStatus;
        private set
        {
            if (!SetField(ref _restoreStatus, value)) return;
            OnPropertyChanged(nameof(RestoreStatusVisible));
        }
    }

    /// <summary>
    /// RestoreStatus's setter raises this property's change, since nothing else would.
    /// </summary>
    public bool RestoreStatusVisible => !string.IsNullOrEmpty(_restoreStatus);

    public async Task SignInAsync()
    {
        // Failures below are logged and swallowed, and RefreshAccountStatus then runs in either
        // case, replacing this interim text.
        AccountStatus = "Signing in…";
        try
        {
            await CentralAuthService.Instance.EnsureSignedInAsync("settings");
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "settings_sign_in_failed", ex);
        }
        RefreshAccountStatus();
    }

    /// <summary>Re-reads the account's entitlements from the server and tells the user what the account holds — for the case where an upgrade happened on another device and the app hasn't refreshed on its own yet.</summary>
    public async Task RestorePurchasesAsync()
    {
        Analytics.Track("restore_started", null);
        RestoreStatus = "Checking for your purchase…";
        try
        {
            // An unsuccessful sign-in result ends the restore with a prompt; the finally block
            // still refreshes the pane.
            if (!(await CentralAuthService.Instance.EnsureSignedInAsync("restore")).IsSuccess)
            {
                RestoreStatus = "Sign in to restore your purchase.";
                Analytics.Track("restore_failed", new Dictionary<string, object?> { ["reason"] = "not_signed_in" });
                return;
            }
            // Re-read the result explicitly rather than waiting on a change notification.
            await CentralAuthService.Instance.RefreshEntitlementsAsync();
            // Either the central entitlement or the subscription service's IsPro counts as an
            // active purchase.
            var entitled = CentralAuthService.Instance.HasActiveEntitlement || SubscriptionService.Instance.IsPro;
            RestoreStatus = entitled ? "Your purchase is active." : "No active purchase found on this account.";
            Analytics.Track("restore_completed", new Dictionary<string, object?> { ["entitled"] = entitled });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "restore_purchases_failed", ex);
            RestoreStatus = "Couldn't reach the server. Please try again.";
            Analytics.Track("restore_failed", new Dictionary<string, object?> { ["reason"] = "exception" });
        }
        finally
        {
            // Runs on every exit, including the early not-signed-in return and the exception path.
            RefreshAccountStatus();
        }
    }

    public void OpenPrivacy() => Composition.OpenUrl("https://vendor.example/privacy/saycopypaste");
    public void OpenTerms() => Composition.OpenUrl("https://vendor.example/terms/saycopypaste");
    public void OpenContact() => Composition.OpenUrl("https://vendor.example/contact?app=saycopypaste");
    public void OpenRefund() => Composition.OpenUrl("https://vendor.example/refund/saycopypaste");

    public void OpenManageSubscription()
    {
        Analytics.Track("manage_subscription_clicked", new Dictionary<string, object?> { ["surface"] = "settings_account" });
        Composition.OpenUrl("https://vendor.example/account");
    }

    /// <summary>
    /// The refresh task is not awaited; this returns as soon as the call starts.
    /// </summary>
    public void RefreshAccountEntitlements() => CentralAuthService.Instance.RefreshAccountEntitlementsAsync();

    public async Task CheckForUpdatesAsync()
    {
        // Restart is itself "check for updates" once one is ready — rerunning the check would only re-stage the same version,
        // and would also throw away the install.
        if (HasStagedUpdate)
        {
            Status = "Restarting to finish updating…";
            // True means the restart is under way, so nothing more happens; false clears the
            // staged flags and falls through to a fresh check.
            if (_composition.Updates.ApplyStagedAndRestart()) return;

            // Staging evaporated — don't leave a button promising an update that isn't there.
            HasStagedUpdate = false;
            StagedVersion = null;
        }

        Status = "Checking for updates…";
        var result = await _composition.Updates.CheckInteractiveAsync();
        // Both statuses mean an update is on disk, but the button switches to restart only when a
        // non-empty version comes back; otherwise just the message is shown.
        if (result.Status is UpdateCheckStatus.UpdateStaged or UpdateCheckStatus.AlreadyPending)
        {
            if (result.Version is { Length: > 0 } v)
            {
                StagedVersion = v;
                HasStagedUpdate = true;
            }
        }
        // The result's message replaces "Checking for updates…" on every path that reaches here.
        Status = result.Message;
    }

    public void OpenUpgrade() => _composition.ShowOffersFromApp();

    public void ShowOffersFromChip() => _composition.ShowOffersFromChip();

    /// <summary>Signs out and brings the sign-in window back.</summary>
    public async Task SignOutAsync()
    {
        // A double-click is plausible and the awaits below do not stop the rest of this method from running in parallel.
        if (_signingOut) return;
        _signingOut = true;

        try
        {
            // A failed revoke must not keep the user trapped.
            await CentralAuthService.Instance.SignOutAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "settings_sign_out_failed", ex);
        }
        // Reached whether the revoke succeeded or was logged as failed.
        _composition.ReturnToSignIn();
    }

    private void OnStateChanged(OrchestratorState state)
    {
        // Interrupting before the status update releases the level probe as soon as dictation
        // starts recording.
        if (state == OrchestratorState.Recording) InterruptMicrophoneTest();

        Status = state switch
        {
            OrchestratorState.Recording => "Listening…",
            OrchestratorState.Transcribing => "Transcribing…",
            OrchestratorState.Completed => "Copied to clipboard",
            OrchestratorState.Failed => _composition.Orchestrator.LastError ?? "Something went wrong",
            _ => "Ready",
        };
    }

    /// <summary>
    /// The refresh is queued on TalviDex.UiDispatcher, so the property changes it raises happen
    /// there, whatever thread raised Changed.
    /// </summary>
    private void OnEntitlementChanged() =>
        TalviDex.UiDispatcher.Post(RefreshAccountStatus);

    public void Detach()
    {
        // Stops the probe first, then removes the three handlers the constructor attached.
        StopMicrophoneTest();
        SubscriptionService.Instance.Changed -= OnEntitlementChanged;
        _composition.StateChanged -= OnStateChanged;
        _composition.Updates.UpdateAvailable -= OnUpdateAvailable;
    }

    /// <summary>
    /// The Settings account card and its grant/trial pair, refreshed together with <see cref="AccountStatus"/>.
    /// </summary>
    public AccountCardsState AccountCards { get; private set; } = null!;

    private void RefreshAccountStatus()
    {
        var auth = CentralAuthService.Instance;
        var subscription = SubscriptionService.Instance;

        // One derivation for the line, its two flags and the combined state, so they cannot drift apart.
        var derived = DeriveAccountPane(auth.IsSignedIn, auth.Email, auth.HasActiveEntitlement, subscription.ServerReportedPro, subscription.TrialActive);

        AccountStatus = derived.StatusLine;
        SignInVisible = derived.ShowSignIn;
        SignOutVisible = derived.ShowSignOut;
        UpgradeVisible = derived.ShowUpgrade;

        // The cards use subscription.IsPro, while the pane above uses ServerReportedPro plus the
        // central entitlement and trial flags.
        AccountCards = DeriveAccountCards(
            isSignedIn: auth.IsSignedIn,
            isPro: subscription.IsPro,
            email: auth.Email,
            crossAppCount: auth.CrossAppEntitlements().Count,
            trialActive: subscription.TrialActive,
            trialRemaining: subscription.TrialRemaining);
        // AccountCards has a plain private setter, so its change is raised by hand on every
        // refresh, even when the new state equals the old.
        OnPropertyChanged(nameof(AccountCards));
    }

    /// <summary>The account pane's text + show/hide flags, as one derivation.</summary>
    public static AccountPaneState DeriveAccountPane(bool isSignedIn, string? email, bool centralEntitlement, bool serverReportedPro, bool trialActive)
    {
        // A signed-out user always gets the sign-in button and neither sign-out nor upgrade,
        // whatever the other arguments say.
        if (!isSignedIn)
        {
            return new AccountPaneState("Not signed in", ShowSignIn: true, ShowSignOut: false, ShowUpgrade: false);
        }

        // A trial counts as entitled, so signed in with a blank email and an active trial gives
        // "Signed in · Pro (trial)" with upgrade hidden, while no entitlement of any kind gives
        // "Signed in · Not subscribed" with upgrade shown.
        var entitled = centralEntitlement || serverReportedPro || trialActive;
        var tier = trialActive ? "Pro (trial)" : (entitled ? "Pro" : "Not subscribed");
        return new AccountPaneState(
            StatusLine: $"{(string.IsNullOrWhiteSpace(email) ? "Signed in" : email)} · {tier}",
            ShowSignIn: false,
            ShowSignOut: true,
            ShowUpgrade: !entitled);
    }

    /// <summary>The Settings account card and its grant/trial pair, as one derivation so the three cannot drift apart.</summary>
    public static AccountCardsState DeriveAccountCards(bool isSignedIn, bool isPro, string? email, int crossAppCount, bool trialActive, TimeSpan trialRemaining)
    {
        bool grantVisible = false, yourAccountVisible = false;
        string grantMessage = string.Empty, emailLine = string.Empty, crossAppLine = string.Empty;
        bool emailVisible = false, crossAppVisible = false;

        // The branches are exclusive: a signed-in Pro user gets the account card, a signed-in
        // non-Pro user owning other apps gets the grant card, and everyone else gets neither.
        if (isSignedIn && isPro)
        {
            yourAccountVisible = true;

            if (!string.IsNullOrWhiteSpace(email))
            {
                emailLine = $"Signed in as {email}";
                emailVisible = true;
            }

            if (crossAppCount > 0)
            {
                // The count picks the wording: 1 gives "1 other Suite Pro app", while 3 gives "3
                // other Suite Pro apps".
                crossAppLine = crossAppCount == 1
                    ? "You also own 1 other Suite Pro app on this account."
                    : $"You also own {crossAppCount} other Suite Pro apps on this account.";
                crossAppVisible = true;
            }
        }
        else if (isSignedIn && !isPro && crossAppCount > 0)
        {
            grantVisible = true;
            grantMessage = crossAppCount == 1
                ? "You own 1 Suite Pro app on this account."
                : $"You own {crossAppCount} Suite Pro apps on this account.";
        }

        // The trial chip text is computed only while a trial is active and is empty otherwise;
        // isPro is passed through unchanged as the last field.
        return new AccountCardsState(grantVisible, grantMessage, yourAccountVisible, emailLine, emailVisible, crossAppLine, crossAppVisible, trialActive, trialActive ? TaldaTo.Onboarding.OnboardingCopy.ChipText(trialRemaining) : string.Empty, isPro);
    }
}
