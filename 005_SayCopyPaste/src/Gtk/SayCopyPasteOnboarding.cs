/*
 * Each view below wraps one shared Lanvabex widget in a full-size vertical Box, fills it from an
 * OnboardingFlowViewModel and routes the widget's events back to view-model methods. The views
 * that track live state subscribe to the view model's PropertyChanged and post every notification
 * through UiDispatcher, then copy the current flags and messages into the widget in RefreshState.
 * The views that implement IDetachableSurface expose Detach to drop that subscription once the
 * surface is taken down. Purchase, trial and offer actions are ignored while the view model
 * reports IsBusy. A Screens change also re-applies that screen's offer card set.
 */
namespace SayCopyPaste.Gtk;

using System.ComponentModel;
using TaldaTo.OAuthClient;
using TalviDex;
using global::Gtk;
using SayCopyPaste.ViewModels;

/// <summary>
/// The SayCopyPaste onboarding surfaces, composed of the SHARED Lanvabex* widgets in
/// TaldaTo.Gtk with this app's identity/content pushed in as data. The welcome /
/// chooser / plans-offers / trial-expiry / final-hard-wall / trial-nudge / sign-in doors
/// are all the shared chrome; this file only wires content and the view model.
/// </summary>
internal sealed class SayCopyPasteWelcomeView : Box
{
    /// <summary>The shared canonical welcome. AppTheme, AppName, Promise and Journey
    /// come from the view model; the app icon from the embedded assets.</summary>
    public SayCopyPasteWelcomeView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        // Vertical with zero spacing plus both expand flags, so the single shared screen appended
        // below fills the whole surface.
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        // Built once from the view model's values and never refreshed, since this view has no
        // PropertyChanged subscription; a later change to AppName, Promise or Journey is not shown
        // until the view is rebuilt.
        var screen = new LanvabexWelcomeScreen(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = SayCopyPasteUi.LoadAppIcon(),
            // SCP has no in-app privacy/terms pages; the links open its external pages.
            PrivacyUri = "https://vendor.example/privacy/saycopypaste",
            TermsUri = "https://vendor.example/terms/saycopypaste",
            Journey = vm.Journey,
        };
        // Get started hands control back to the view model, which decides the next surface.
        screen.GetStartedRequested += (_, _) => vm.CompleteWelcome();
        Append(screen);
    }
}

internal sealed class SayCopyPasteTrialChooserView : Box, IDetachableSurface
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexTrialChooser _chooser;

    public SayCopyPasteTrialChooserView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // Screens is only the starting value here; later changes reach the widget through
        // OnVmPropertyChanged.
        _chooser = new LanvabexTrialChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            AppIcon = SayCopyPasteUi.LoadAppIcon(),
            ShowQuit = true,
            Journey = vm.Journey,
            Screens = vm.Screens,
        };
        // The IsBusy check reads the view model directly, because the widget's own IsBusy is only
        // updated by a posted refresh and can lag; a tap in that gap is still dropped, so one
        // click cannot start the offers path or a trial twice.
        _chooser.SeeOffersRequested += (_, _) =>
        { if (!_vm.IsBusy) _vm.ChooseSeeOffers(); };
        _chooser.TryNowRequested += (_, _) =>
        { if (!_vm.IsBusy) _vm.StartNoCardTrial(); };
        // Both the different-account and sign-out doors end in the same SignOut call.
        _chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _chooser.SignOutRequested += (_, _) => _vm.SignOut();
        _chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchases();
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        // Same external terms and privacy pages as the welcome screen's links.
        _chooser.TermsRequested += (_, _) => Composition.OpenUrl("https://vendor.example/terms/saycopypaste");
        _chooser.PrivacyRequested += (_, _) => Composition.OpenUrl("https://vendor.example/privacy/saycopypaste");

        // Marks this view for the brand stylesheet's .scp-chooser rule, which gives the cta-loud
        // and cta-ghost doors a 13px radius, 26px content height and bold text.
        AddCssClass(SayCopyPasteChromeTheme.ChooserViewClass);
        Append(_chooser);
        // Subscribes only after the widget is built and appended, then refreshes once so the
        // initial state does not wait for the first notification.
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    /// <summary>
    /// Without this the view model keeps a reference to the view and keeps posting refreshes into a
    /// removed widget.
    /// </summary>
    public void Detach() => _vm.PropertyChanged -= OnVmPropertyChanged;

    /// <summary>
    /// Posting runs the update on the UI loop whichever thread raised the event. Only a Screens
    /// notification re-applies screens; every notification, whatever its name, also refreshes the
    /// scalar state.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens)) _chooser.Screens = _vm.Screens;
        RefreshState();
    });

    /// <summary>
    /// Copies four values on every call, so running it for each notification is cheap and repeating
    /// it changes nothing.
    /// </summary>
    private void RefreshState()
    {
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.SignedInEmail = _vm.SignedInEmail;
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}

/// <summary>
/// The plans/offers screen. Composes the SHARED <see cref="LanvabexOffersPage"/>;
/// slot taps route to the VM's purchase path, Back to the VM's OffersBack.
/// </summary>
internal sealed class SayCopyPasteOffersView : Box, IDetachableSurface
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexOffersPage _page;

    public SayCopyPasteOffersView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _page = new LanvabexOffersPage(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = vm.Journey,
        };
        // Pairs the screen copy with the Offers card set; the same pairing is re-applied on each
        // Screens notification so the two stay in step.
        _page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        // The tapped slot's Copy is what the view model's purchase path receives.
        _page.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        // Back, sync, sign-out and quit are not busy-guarded, so they still reach the view model
        // during a purchase.
        _page.BackRequested += (_, _) => _vm.OffersBack();
        _page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchases();
        _page.SignOutRequested += (_, _) => _vm.SignOut();
        _page.QuitRequested += (_, _) => _vm.Quit();

        Append(_page);
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    public void Detach() => _vm.PropertyChanged -= OnVmPropertyChanged;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
        RefreshState();
    });

    private void RefreshState()
    {
        _page.IsBusy = _vm.IsBusy;
        // BusySlot is passed alongside IsBusy so the page can tie the busy state to one slot.
        _page.BusySlot = _vm.BusySlot;
        _page.StatusMessage = _vm.StatusMessage;
        // Origin is mirrored from OffersOrigin on every refresh.
        _page.Origin = _vm.OffersOrigin;
    }
}

/// <summary>
/// The trial-expiry chooser. Composes the SHARED <see cref="LanvabexTrialExpiryChooser"/>;
/// See offers leads to the plans screen, Extend asks the VM for a trial extension.
/// </summary>
internal sealed class SayCopyPasteTrialExpiryView : Box, IDetachableSurface
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexTrialExpiryChooser _chooser;

    public SayCopyPasteTrialExpiryView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new LanvabexTrialExpiryChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = vm.Journey,
            Screens = vm.Screens,
        };
        // Uses ChooseExpirySeeOffers, a separate entry point from the trial chooser's
        // ChooseSeeOffers.
        _chooser.SeeOffersRequested += (_, _) =>
        { if (!_vm.IsBusy) _vm.ChooseExpirySeeOffers(); };
        // The extension request is dropped while busy, the same guard as See offers.
        _chooser.ExtendRequested += (_, _) =>
        { if (!_vm.IsBusy) _vm.ExtendTrial(); };
        _chooser.QuitRequested += (_, _) => _vm.Quit();

        AddCssClass(SayCopyPasteChromeTheme.ChooserViewClass);
        Append(_chooser);
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    public void Detach() => _vm.PropertyChanged -= OnVmPropertyChanged;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens)) _chooser.Screens = _vm.Screens;
        RefreshState();
    });

    private void RefreshState()
    {
        _chooser.IsBusy = _vm.IsBusy;
        // ExtensionAvailable is re-read on each notification, so the Extend door follows the view
        // model's current answer.
        _chooser.ExtensionAvailable = _vm.ExtensionAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}

/// <summary>
/// SCP's "Trial ending soon" hard wall. Composes the SHARED
/// <see cref="LanvabexFinalPaywall"/> with SCP's identity and the final offer cards.
/// </summary>
internal sealed class SayCopyPasteFinalPaywallView : Box, IDetachableSurface
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexFinalPaywall _wall;

    public SayCopyPasteFinalPaywallView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // Unlike the chooser and offers views, ShowQuit is not set here and there is no Back
        // handler.
        _wall = new LanvabexFinalPaywall(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
        };
        // The Final card set, re-applied whenever Screens changes.
        _wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _wall.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        _wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchases();
        _wall.SignOutRequested += (_, _) => _vm.SignOut();
        _wall.QuitRequested += (_, _) => _vm.Quit();

        Append(_wall);
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    public void Detach() => _vm.PropertyChanged -= OnVmPropertyChanged;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
        RefreshState();
    });

    private void RefreshState()
    {
        _wall.IsBusy = _vm.IsBusy;
        _wall.BusySlot = _vm.BusySlot;
        _wall.StatusMessage = _vm.StatusMessage;
    }
}

/// <summary>
/// The in-trial billing nudge. Composes the SHARED <see cref="LanvabexTrialNudge"/>
/// with SCP's identity, the nudge offer cards, and the keep-trying-for-free off-ramp.
/// </summary>
internal sealed class SayCopyPasteTrialNudgeView : Box, IDetachableSurface
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexTrialNudge _nudge;

    public SayCopyPasteTrialNudgeView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // OnShown is handed the view model's NudgeShown as is.
        _nudge = new LanvabexTrialNudge(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
            OnShown = vm.NudgeShown,
        };
        // The Nudge card set, re-applied whenever Screens changes.
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        _nudge.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy); };
        // The keep-trying off-ramp is not busy-guarded.
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();

        Append(_nudge);
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    public void Detach() => _vm.PropertyChanged -= OnVmPropertyChanged;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
        RefreshState();
    });

    private void RefreshState()
    {
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        // Remaining and TrialAge come from TrialRemaining and TrialAge and are refreshed on every
        // notification.
        _nudge.Remaining = _vm.TrialRemaining;
        _nudge.TrialAge = _vm.TrialAge;
    }
}

// ===== SignIn screen (the shared LanvabexSignInScreen) =====

/// <summary>
/// SCP's signin door, composed from the shared <see cref="LanvabexSignInScreen"/>
/// (the dark provider-button set + accent sky). SCP differs from its siblings only
/// by this content: the app name, the dictation value line, and the app's icon +
/// external policy links.
/// </summary>
internal sealed class SayCopyPasteSignInView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly LanvabexSignInScreen _screen;

    /// <summary>
    /// This view does not implement IDetachableSurface and has no Detach, so its PropertyChanged
    /// subscription stays in place for the view model's lifetime.
    /// </summary>
    public SayCopyPasteSignInView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        // The dark provider-button style is tinted with SayCopyPasteUi.Accent; name, value line
        // and links are fixed here rather than taken from the view model.
        _screen = new LanvabexSignInScreen(LanvabexProviderButtonStyle.Dark(SayCopyPasteUi.Accent))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "SayCopyPaste",
            ValueLine = "Hold a key, talk, and your words land on your clipboard, ready to paste anywhere.",
            AppIcon = SayCopyPasteUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/saycopypaste",
            TermsUri = "https://vendor.example/terms/saycopypaste",
            Journey = vm.Journey,
        };
        // The returned task is discarded, so the handler returns at once and nothing here observes
        // the task's outcome; the provider hint goes through unchanged.
        _screen.ProviderTapped += (sender, hint) => _ = _vm.SignInAsync(hint);
        // Whatever ProbeConnectivityAsync returns is ignored; the offline state reaches the screen
        // through IsOffline on a later refresh.
        _screen.RetryRequested += (_, _) => _vm.ProbeConnectivityAsync();
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _vm.SignOut();

        Append(_screen);
        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    /// <summary>
    /// Any notification refreshes the whole screen; there is no Screens handling because this
    /// screen takes no offer screens.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(RefreshState);

    private void RefreshState()
    {
        _screen.IsBusy = _vm.IsBusy;
        // A fixed message, assigned again on each refresh, shown while sign-in is busy.
        _screen.BusyText = "Finish signing in using your browser.";
        _screen.ErrorMessage = _vm.SignInError;
        _screen.IsOffline = _vm.IsOffline;
        _screen.SignedInEmail = _vm.SignedInEmail;
    }
}

/// <summary>
/// The shared brand color + icon helpers.
/// </summary>
internal static class SayCopyPasteUi
{
    /// <summary>
    /// Same colour as the stylesheet palette's accent rgb(14,165,233): 14 is 0E, 165 is A5, 233 is
    /// E9.
    /// </summary>
    public const string Accent = "#0EA5E9"; // sky
    public const string Bg = "#0A0A0A";

    /// <summary>The 256px logo as a texture for the screen's app mark.</summary>
    public static Gdk.Texture LoadAppIcon()
        => GtkUi.LoadEmbeddedTexture(System.Reflection.Assembly.GetExecutingAssembly(),
            "SayCopyPaste.Assets.saycopypaste-icon-256.png");
}
