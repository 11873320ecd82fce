using TaldaTo.Offer;
using TalviDex;
using Markdly.Services;
using Markdly.ViewModels;

namespace Markdly.Gtk;

/// <summary>
/// The Markdly host surface for the headless <see cref="MoneySurfaceViewModel"/>:
/// one native, chrome-suppressed page that swaps between the
/// SHARED library pages, which render the canonical declarative art
/// (<c>Docs/TaldaTo/ACCOUNT_OFFER_UX_ARTWORK_REFERENCE.md</c>) and own last
/// mile presentation. The host owns the window chrome around it (Adw.ApplicationWindow
/// in the real app, a bare window in the smoke rig — the page is the entire window
/// content either way). Screens and priced slots are wired through from
/// <c>OfferCatalog.GetAsync</c> as declarative snapshots; missing entitlements keep
/// the frozen pages' labeled fallback. Account rows stay native and the
/// Nudge keeps its bespoke host layout — both by family scope call.
/// </summary>
internal sealed class MarkdlyMoneyView : global::Gtk.Box
{
  /// <summary>
  /// The view model is the single source of truth; each page only mirrors its state through
  /// RefreshState.
  /// </summary>
  private readonly MoneySurfaceViewModel _vm;
  /// <summary>
  /// One field per page type; only the page referenced by _current is live, older pages may linger
  /// here detached.
  /// </summary>
  private LanvabexTrialChooser? _chooser;
  private LanvabexOffersPage? _offers;
  private LanvabexTrialExpiryChooser? _expiry;
  private LanvabexFinalPaywall? _wall;
  private LanvabexTrialNudge? _nudge;
  private global::Gtk.Widget? _current;
  /// <summary>
  /// Null until the first SyncStep, which forces the first page to be built.
  /// </summary>
  private MoneyStep? _currentStep;

  public MarkdlyMoneyView(MoneySurfaceViewModel vm) : base(GtkUi.NoArgs)
  {
    // Vertical box with zero spacing; it holds exactly one page at a time.
    GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
    _vm = vm;
    Hexpand = true;
    Vexpand = true;
    // The first page is built before subscribing, so a change raised during construction cannot
    // race an empty view.
    SyncStep();
    // Nothing here unsubscribes, so the view model keeps this view alive for as long as it lives.
    _vm.PropertyChanged += OnVmPropertyChanged;
  }

  /// <summary>
  /// Property changes can come from background threads, so all widget work is posted to the UI
  /// thread.
  /// </summary>
  private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    => UiDispatcher.Post(() =>
    {
      // The step is synced first, so Screens and state are applied to the page actually showing,
      // not to one about to be replaced.
      SyncStep();
      // Only a Screens change rebuilds page content; every other property only refreshes state.
      if (e.PropertyName == nameof(MoneySurfaceViewModel.Screens))
      {
        ApplyScreens();
      }
      // Runs on every change, even when SyncStep has just refreshed, so the live page always ends
      // with the latest values.
      RefreshState();
    });

  // Screens arrive after first mount (the offer catalog load is async); the
  // shared setters rebuild each page's affected widgets in place.
  private void ApplyScreens()
  {
    // Each page is updated only while it is current; a detached page from an earlier step is left
    // alone and gets fresh screens when rebuilt.
    if (_chooser is not null && ReferenceEquals(_current, _chooser))
    {
      _chooser.Screens = _vm.Screens;
      WrapDoorTagsIntoButtons(_chooser);
    }
    if (_offers is not null && ReferenceEquals(_current, _offers))
    {
      _offers.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
    }
    if (_expiry is not null && ReferenceEquals(_current, _expiry))
    {
      _expiry.Screens = _vm.Screens;
      WrapDoorTagsIntoButtons(_expiry);
    }
    if (_wall is not null && ReferenceEquals(_current, _wall))
    {
      _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
    }
    if (_nudge is not null && ReferenceEquals(_current, _nudge))
    {
      _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
    }
  }

  /// <summary>
  /// Swaps in a freshly built page when the step changes; a repeat of the same step with a page
  /// mounted does nothing.
  /// </summary>
  private void SyncStep()
  {
    // A step the switch does not list falls through to the chooser, so this compares the raw step,
    // not the page type.
    if (_currentStep == _vm.Step && _current is not null)
    {
      return;
    }
    _currentStep = _vm.Step;
    if (_current is not null)
    {
      // The old page is removed before the new one is built, so the box never holds two pages.
      Remove(_current);
      _current = null;
    }
    _current = _vm.Step switch
    {
      MoneyStep.Offers => BuildOffers(),
      MoneyStep.TrialExpiry => BuildExpiry(),
      MoneyStep.FinalPaywall => BuildWall(),
      MoneyStep.Nudge => BuildNudge(),
      _ => BuildChooser(),
    };
    Append(_current);
    // State is pushed straight away, so the new page does not wait for the next property change to
    // show busy, email or errors.
    RefreshState();
  }

  private global::Gtk.Widget BuildChooser()
  {
    var chooser = new LanvabexTrialChooser(_vm.Theme)
    {
      Hexpand = true,
      Vexpand = true,
      AppName = "Markdly",
      AppIcon = MarkdlyUi.LoadDisplayLogo(),
      ShowQuit = true,
      Journey = _vm.Journey,
      Screens = _vm.Screens,
    };
    // Busy-gated so a second click during an in-flight request cannot start a second one;
    // sign-out, restore and quit stay open while busy.
    chooser.SeeOffersRequested += (_, _) => { if (!_vm.IsBusy) { _vm.ChooseSeeOffers(); } };
    chooser.TryNowRequested += (_, _) => { if (!_vm.IsBusy) { _vm.StartNoCardTrial(); } };
    chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
    chooser.SignOutRequested += (_, _) => _vm.SignOut();
    chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
    chooser.QuitRequested += (_, _) => _vm.Quit();
    chooser.TermsRequested += (_, _) => PlatformLauncher.OpenUrl("https://vendor.example/terms/markdly");
    chooser.PrivacyRequested += (_, _) => PlatformLauncher.OpenUrl("https://vendor.example/privacy/markdly");
    // Runs after Screens is set, so the pills the page renders from those screens are present to
    // be moved.
    WrapDoorTagsIntoButtons(chooser);
    _chooser = chooser;
    return chooser;
  }

  // Art overlay tag pills move into the button just before them: the button's
  // title becomes a label beside the pill, both in one row as the button's child.
  internal static void WrapDoorTagsIntoButtons(global::Gtk.Widget root)
  {
    // The next sibling is read before any move, because wrapping a pill removes it from the
    // sibling list being walked.
    global::Gtk.Widget? next;
    for (var child = root.GetFirstChild(); child is not null; child = next)
    {
      next = child.GetNextSibling();
      // Matches only a label with the pill class whose previous sibling is a button and whose
      // parent is a Box, since only a Box has the Remove used below.
      if (child is global::Gtk.Label pill && pill.HasCssClass("pill")
          && pill.GetPrevSibling() is global::Gtk.Button cta
          && pill.GetParent() is global::Gtk.Box parent)
      {
        var title = new global::Gtk.Label { Valign = global::Gtk.Align.Center };
        // A button with no label text gets an empty title rather than a null.
        title.SetText(cta.Label ?? string.Empty);
        var row = GtkUi.Box(global::Gtk.Orientation.Horizontal, 10);
        row.Halign = global::Gtk.Align.Center;
        // The pill must leave its old parent before it can be appended to the new row; a widget
        // can have only one parent.
        parent.Remove(pill);
        row.Append(title);
        row.Append(pill);
        cta.SetChild(row);
        // The pill has been moved, so nothing is left under it to recurse into.
        continue;
      }
      // Anything else is searched recursively, so pills nested at any depth are found.
      WrapDoorTagsIntoButtons(child);
    }
  }

  /// <summary>
  /// Unlike the chooser and expiry pages, this page takes its screens through ApplyOfferScreens
  /// along with the offer cards.
  /// </summary>
  private global::Gtk.Widget BuildOffers()
  {
    var offers = new LanvabexOffersPage(_vm.Theme)
    {
      Hexpand = true,
      Vexpand = true,
      AppName = "Markdly",
      ShowQuit = true,
      Journey = _vm.Journey,
    };
    // Before ApplyPriceCopy / off-stage state — Restore purchases renders.
    offers.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
    // The purchase task is discarded on purpose; progress and errors come back through the view
    // model's BusySlot and StatusMessage.
    offers.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) { _ = _vm.RequestSlotPurchase(e.Copy); } };
    offers.BackRequested += (_, _) => _vm.OffersBack();
    offers.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
    offers.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
    offers.SignOutRequested += (_, _) => _vm.SignOut();
    offers.QuitRequested += (_, _) => _vm.Quit();
    // This event is a plain Action with no sender or args, unlike the other events.
    offers.ContinueInBackgroundRequested += () => _vm.CancelActivationCommand.Execute(null);
    _offers = offers;
    return offers;
  }

  /// <summary>
  /// Extend and see-offers are busy-gated; quit stays available while busy.
  /// </summary>
  private global::Gtk.Widget BuildExpiry()
  {
    var expiry = new LanvabexTrialExpiryChooser(_vm.Theme)
    {
      Hexpand = true,
      Vexpand = true,
      AppName = "Markdly",
      ShowQuit = true,
      Journey = _vm.Journey,
      Screens = _vm.Screens,
    };
    expiry.SeeOffersRequested += (_, _) => { if (!_vm.IsBusy) { _vm.ChooseExpirySeeOffers(); } };
    expiry.ExtendRequested += (_, _) => { if (!_vm.IsBusy) { _vm.ExtendTrial(); } };
    expiry.QuitRequested += (_, _) => _vm.Quit();
    // The expiry page gets the same pill wrapping as the chooser after its screens are set.
    WrapDoorTagsIntoButtons(expiry);
    _expiry = expiry;
    return expiry;
  }

  /// <summary>
  /// The final paywall has no back or quit-free path here other than the subscribed events; no
  /// ShowQuit is set.
  /// </summary>
  private global::Gtk.Widget BuildWall()
  {
    var wall = new LanvabexFinalPaywall(_vm.Theme)
    {
      Hexpand = true,
      Vexpand = true,
      AppName = "Markdly",
      Journey = _vm.Journey,
    };
    // Screens and final cards are applied before the handlers are attached, as on the offers page.
    wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
    wall.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) { _ = _vm.RequestSlotPurchase(e.Copy); } };
    // Restore purchases is a DELIBERATE user command (Store "any path through
    // payment or restore must deliver"): without this subscription the button
    // rendered Disabled and did nothing (YES-pass WF-5 B2). SyncPurchasesCommand
    // is remote-gated (PurchaseSync.Configured); the offers/expiry pages bind it
    // the same way.
    wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
    wall.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
    wall.SignOutRequested += (_, _) => _vm.SignOut();
    wall.QuitRequested += (_, _) => _vm.Quit();
    wall.ContinueInBackgroundRequested += () => _vm.CancelActivationCommand.Execute(null);
    _wall = wall;
    return wall;
  }

  /// <summary>
  /// A nudge purchase goes through NudgeSlotChosen, not RequestSlotPurchase, so the view model can
  /// handle the nudge path apart from the others.
  /// </summary>
  private global::Gtk.Widget BuildNudge()
  {
    // Trial age: the class-native surface's RecordedAt carries
    // it (StartExtraSlotForTrial stamps the journey start), so this matches the
    // Mac NSApp front door — which keys age off Store.trial — instead of the
    // anniversary count RemainingDays reports (the +24h anniversary honestly
    // reads 1 long hour after start).
    // OnShown fires when the shared ShowAsync first reveals the home screen — the
    // same moment the Mac app fires nudgeShown for Analytics — so the Nudge paywall
    // analytics tile adopts both platforms' denominator.
    var nudge = new LanvabexTrialNudge(_vm.Theme)
    {
      Hexpand = true,
      Vexpand = true,
      AppName = "Markdly",
      TrialAge = _vm.TrialAge,
      Remaining = _vm.TrialRemaining,
      Journey = _vm.Journey,
      OnShown = _vm.NoteNudgeShown,
    };
    // The cards are applied before subscribing, so a purchase event can only fire on a fully built
    // page.
    nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
    nudge.SlotPurchaseRequested += (_, e) =>
    {
      if (!_vm.IsBusy)
      {
        _vm.NudgeSlotChosen(e.Copy);
      }
    };
    // Keep-trying is not busy-gated, so it can dismiss the nudge while a purchase is running.
    nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();
    _nudge = nudge;
    return nudge;
  }

  /// <summary>
  /// Pushes live view-model values into the current page only; which properties each page takes
  /// differs by page type.
  /// </summary>
  private void RefreshState()
  {
    if (_chooser is not null && ReferenceEquals(_current, _chooser))
    {
      _chooser.IsBusy = _vm.IsBusy;
      _chooser.SignedInEmail = _vm.SignedInEmail;
      _chooser.TryNowAvailable = _vm.TryNowAvailable;
      _chooser.ErrorMessage = _vm.ChooserError;
    }
    if (_offers is not null && ReferenceEquals(_current, _offers))
    {
      _offers.IsBusy = _vm.IsBusy;
      _offers.SignedInEmail = _vm.SignedInEmail;
      _offers.BusySlot = _vm.BusySlot;
      _offers.StatusMessage = _vm.StatusMessage;
      _offers.Activating = _vm.Activating;
      _offers.Origin = _vm.OffersOrigin;
    }
    if (_expiry is not null && ReferenceEquals(_current, _expiry))
    {
      _expiry.IsBusy = _vm.IsBusy;
      _expiry.ExtensionAvailable = _vm.ExtensionAvailable;
      _expiry.ErrorMessage = _vm.ChooserError;
    }
    if (_wall is not null && ReferenceEquals(_current, _wall))
    {
      _wall.IsBusy = _vm.IsBusy;
      _wall.SignedInEmail = _vm.SignedInEmail;
      _wall.BusySlot = _vm.BusySlot;
      _wall.StatusMessage = _vm.StatusMessage;
      _wall.Activating = _vm.Activating;
    }
    if (_nudge is not null && ReferenceEquals(_current, _nudge))
    {
      _nudge.IsBusy = _vm.IsBusy;
      _nudge.BusySlot = _vm.BusySlot;
      // Remaining is refreshed on every change, while TrialAge is set only when the nudge is
      // built.
      _nudge.Remaining = _vm.TrialRemaining;
    }
  }
}
