using TaldaTo;
using TaldaTo.ReviewMode;

using Gdk;
using Gio;
using GLib;
using Gtk;

using Application = Gtk.Application;
using Window = Gtk.Window;

namespace TalviDex.ReviewMode;

/// <summary>
/// The one call a host makes to put Review Mode into a GTK 4 app: the tray button, the window
/// menu entry and the shortcut — and Garlenia's Review Mode settings section.
/// </summary>
public static class ReviewModeGtk
{
	public const string ButtonIcon = "mail-send-symbolic";

	public const string ToolTipText = "Send a review to Garlenia";

	public const string AccessibleName = "Send a Review";

	public const string MenuLabel = "Send Review…";

	private static bool cssApplied;

	/// <summary>The live host — set by <see cref="Start"/>.</summary>
	internal static GtkReviewWindowHost? Host { get; set; }

	/// <summary>The session this frontend drives — <see cref="ReviewModeSession.Shared"/> in apps.</summary>
	internal static ReviewModeSession Session { get; set; } = ReviewModeSession.Shared;

	/// <summary>
	/// Starts Review Mode for the app: feedback is sent with a screenshot to the host's board.
	/// Calls after the first one do nothing.
	/// </summary>
	public static void Start(TaldaToManager manager, ReviewModeConfiguration configuration, IReviewModeContext context)
	{
		ArgumentNullException.ThrowIfNull(manager);
		ArgumentNullException.ThrowIfNull(configuration);
		ArgumentNullException.ThrowIfNull(context);
		// A second call returns here, so the first manager, configuration and context stay in use.
		if (Host is not null) return;
		// Make sure the thread has a GLib-backed context for posted callbacks.
		if (SynchronizationContext.Current is null) SynchronizationContext.SetSynchronizationContext(new GLibContext());
		// Host is set before the session starts, so anything the session calls back into already
		// sees it.
		var host = new GtkReviewWindowHost(Session);
		Host = host;
		ApplyCss();
		Session.Start(manager, configuration, context, host);
	}

	/// <summary>Starts the frontend against a test session.</summary>
	internal static GtkReviewWindowHost StartForTests(ReviewModeSession session)
	{
		Session = session;
		var host = new GtkReviewWindowHost(session);
		Host = host;
		ApplyCss();
		return host;
	}

	/// <summary>Registers a host window so it can be captured, and optionally wires the shortcut.</summary>
	public static void AttachWindow(Window window, string? shortcut = null)
	{
		ArgumentNullException.ThrowIfNull(window);
		Host?.Attach(window, shortcut, true);
	}

	/// <summary>The id of a registered host window, or <c>null</c> when it is not registered.</summary>
	public static Guid? WindowId(Window window) => Host?.Find(window)?.Id;

	/// <summary>
	/// Creates the tray indicator — a <see cref="Button"/> for the host to put in its header bar
	/// (or anywhere). Visible only while the session shows the control.
	/// </summary>
	public static Button CreateButton(Window window)
	{
		ArgumentNullException.ThrowIfNull(window);
		var button = Button.NewFromIconName(ButtonIcon);
		button.AddCssClass("flat");
		button.SetTooltipText(ToolTipText);
		button.SetName("lanvabex-review-button");
		GtkA11y.SetLabel(button, AccessibleName);
		button.SetVisible(Session.ShowsControl);
		void OnChanged(object? sender, EventArgs e) => button.SetVisible(Session.ShowsControl);
		Session.ShowsControlChanged += OnChanged;
		// The handler is removed when the button goes, so the session holds no destroyed button.
		button.OnDestroy += (_, _) => Session.ShowsControlChanged -= OnChanged;
		button.OnClicked += (_, _) =>
		{
			// A click before Start, or after Host is cleared, does nothing.
			if (Host is not { } host) return;
			// The clicked button becomes the anchor, so the review UI opens from the button the
			// user pressed.
			host.Anchor = button;
			Session.OpenFromButton(host.IdFor(window));
		};
		return button;
	}

	/// <summary>Adds the window menu entry; it is hidden while its action is disabled.</summary>
	public static MenuItem AppendMenuItem(Menu menu)
	{
		ArgumentNullException.ThrowIfNull(menu);
		var item = MenuItem.New(MenuLabel, "review-mode.send");
		// GMenu's "hidden-when" attribute removes the entry rather than greying it out while
		// "review-mode.send" is disabled.
		item.SetAttributeValue("hidden-when", GLib.Variant.NewString("action-disabled"));
		menu.AppendItem(item);
		return item;
	}

	/// <summary>Runs a registered window's menu entry; <c>null</c> uses the most recent eligible one.</summary>
	public static void OpenFromMenu(Window? window)
	{
		if (Host is not { } host) return;
		var session = Session;
		// With no window given, the most recent one is used only while it is still registered;
		// otherwise the session gets null.
		Guid? id = window is null
			? host.MostRecentWindowId is { } recent && host.HasWindow(recent) ? recent : null
			: host.IdFor(window);
		session.OpenFromMenu(id);
	}

	/// <summary>
	/// The "Review Mode" settings section whose switch is Garlenia's "Show the Review button"
	/// toggle. The section is visible only to eligible viewers.
	/// </summary>
	public static Box CreateSettingsSection(string? label = null)
	{
		var box = GtkUi.Box(Orientation.Vertical, 6);
		box.SetName("lanvabex-review-settings");
		var heading = Label.New(ReviewModeSettingsLabels.Title);
		heading.AddCssClass("heading");
		heading.Halign = Align.Start;
		box.Append(heading);
		var row = GtkUi.Box(Orientation.Horizontal, 12);
		var title = Label.New(label ?? ReviewModeSettingsLabels.ButtonLabel);
		title.Halign = Align.Start;
		title.Hexpand = true;
		var toggle = Switch.New();
		toggle.Valign = Align.Center;
		toggle.SetName("lanvabex-review-shown-switch");
		GtkA11y.SetLabel(toggle, label ?? ReviewModeSettingsLabels.ButtonLabel);
		row.Append(title);
		row.Append(toggle);
		box.Append(row);
		var caption = Label.New("");
		caption.AddCssClass("dim-label");
		caption.SetWrap(true);
		caption.SetXalign(0);
		box.Append(caption);
		// Set while the switch is moved to match the setting, so that move is not written back to
		// the service.
		var refreshing = false;
		toggle.OnNotify += (_, args) =>
		{
			// Only changes to "active" count; notifications for other properties are ignored.
			if (refreshing || args.Pspec.GetName() != "active") return;
			if (Session.Service is not { } service) return;
			service.IsShownSetting = toggle.GetActive();
		};
		void OnChanged(object? sender, EventArgs e)
		{
			var service = Session.Service;
			box.SetVisible(service?.IsEligible ?? false);
			refreshing = true;
			// The switch shows on when there is no service, and it is set only when it differs,
			// which keeps notify traffic down.
			if (toggle.GetActive() != (service?.IsShownSetting ?? true)) toggle.SetActive(service?.IsShownSetting ?? true);
			refreshing = false;
			caption.SetText($"Send what you see straight to the {Session.AppName} board, with a screenshot. Only you see this setting.");
		}
		Session.Changed += OnChanged;
		box.OnDestroy += (_, _) => Session.Changed -= OnChanged;
		// Runs once now, so the section starts with the right visibility, state and caption.
		OnChanged(null, EventArgs.Empty);
		return box;
	}

	private static void ApplyCss()
	{
		// The CSS provider goes onto the display only once per process, however many times Start
		// or StartForTests runs.
		if (cssApplied) return;
		cssApplied = true;
		GtkUi.ApplyCssToDisplay(".lanvabex-review-pin { background-color: #C8241B; color: #FFFFFF; border-radius: 11px; min-width: 22px; min-height: 22px; font-weight: bold; font-size: 12px; }");
	}

	/// <summary>A synchronization context backed by the GLib main loop.</summary>
	private sealed class GLibContext : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object? state) =>
			GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
			{
				// Returning false removes the idle source, so each posted callback runs exactly
				// once.
				d(state);
				return false;
			});

		/// <summary>
		/// No copy is needed because the context holds no state.
		/// </summary>
		public override SynchronizationContext CreateCopy() => this;
	}
}
