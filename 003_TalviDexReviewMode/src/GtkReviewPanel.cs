/*
 * Builds a vertical GTK panel for composing a review and keeps it in step with a
 * ReviewModeSession. Widget handlers push user edits into the session through its setters, and
 * Refresh reads the session's draft and flags back into the widgets. The refreshing flag is held
 * for the whole of Refresh, so the change notifications its own SetText, SetActive and SetSelected
 * calls raise are not sent back as edits. The notice, thumbnail and pin rows are rebuilt only when
 * the notice or the ordered ids differ from the last snapshot shown; otherwise the existing
 * widgets are kept and only updated. Ctrl+V in the body reads a clipboard picture asynchronously
 * and adds it to the session once it arrives.
 */
using Gdk;
using Gtk;
using GObject;
using TaldaTo.ReviewMode;

namespace TalviDex.ReviewMode;

/// <summary>The review panel: one panel for everything — the body, the title, the
/// lane, the kind, the pictures, the pins. Gtk widgets only — the state lives in
/// <see cref="ReviewModeSession"/>.</summary>
public sealed class GtkReviewPanel : Box {
	internal const string WindowTitle = "Send a Review";
	internal const string TitlePlaceholder = "Title (optional)";
	internal const string BodyPlaceholder = "What did you see? Paste text or pictures here.";
	internal const string PinPlaceholder = "About this spot (optional)";
	internal const string AddPins = "Add Pins";
	internal const string MorePins = "More Pins";
	internal const string PinHelp = "Click spots in the window to number them. Esc when you're done.";
	internal const string NoWindowHelp = "Open a window to pin it";
	internal const string SendHelp = "Send (Ctrl+Enter)";

	private readonly ReviewModeSession session;
	private readonly GtkReviewWindowHost host;
	/// <summary>
	/// True only while Refresh runs; the title, body, kind, lane and pin-entry handlers all check
	/// it before forwarding anything to the session.
	/// </summary>
	private bool refreshing;

	private IReadOnlyList<Guid> shownPins = [];
	private IReadOnlyList<Guid> shownImages = [];
	/// <summary>
	/// -1 differs from any non-negative pending count, so the first RefreshImages builds the row
	/// even when the draft has no pictures.
	/// </summary>
	private int shownPending = -1;
	private ReviewNotice? shownNotice;

	/// <summary>
	/// Maps each pin id to its text entry and is rebuilt together with the pin rows, so Refresh can
	/// update text and editability without recreating the rows.
	/// </summary>
	private readonly Dictionary<Guid, Entry> pinEntries = [];

	internal Box NoticeRow { get; }
	internal Entry TitleEntry { get; }
	internal TextView Body { get; }
	internal Label BodyHint { get; }
	internal Label LimitLine { get; }
	internal Box Thumbnails { get; }
	internal Box PinList { get; }
	internal CheckButton[] Kinds { get; }
	internal DropDown Lane { get; }
	internal Button PinButton { get; }
	internal Button CloseButton { get; }
	internal Button SendButton { get; }
	internal Label Sending { get; }

	internal GtkReviewPanel(ReviewModeSession session, GtkReviewWindowHost host) {
		this.session = session;
		this.host = host;
		GtkUi.ConfigureBox(this, Gtk.Orientation.Vertical, 10);
		SetSizeRequest(400, -1);
		MarginTop = MarginBottom = MarginEnd = MarginStart = 14;
		SetName("lanvabex-review-panel");

		NoticeRow = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
		NoticeRow.SetVisible(false);
		Append(NoticeRow);

		TitleEntry = Entry.New();
		TitleEntry.SetPlaceholderText(TitlePlaceholder);
		GtkA11y.SetLabel(TitleEntry, "Title");
		// Notify fires for every property change, so only "text" is forwarded.
		TitleEntry.OnNotify += (_, args) => {
			if (!refreshing && args.Pspec.GetName() == "text") session.SetTitle(TitleEntry.GetText());
		};
		Append(TitleEntry);

		Body = TextView.New();
		Body.SetWrapMode(Gtk.WrapMode.WordChar);
		Body.TopMargin = Body.BottomMargin = Body.LeftMargin = Body.RightMargin = 6;
		GtkA11y.SetLabel(Body, "Review");
		// FollowHint runs on every change, including Refresh's own, so the placeholder tracks the
		// buffer either way; only user edits reach the session.
		Body.GetBuffer().OnChanged += (_, _) => {
			FollowHint();
			if (!refreshing) session.SetText(Body.GetBuffer().Text ?? "");
		};
		var bodyKeys = EventControllerKey.New();
		bodyKeys.OnKeyPressed += (_, args) => OnBodyKey(args.Keyval, args.State);
		Body.AddController(bodyKeys);

		var scroll = ScrolledWindow.New();
		scroll.SetChild(Body);
		scroll.SetMinContentHeight(110);
		scroll.SetMaxContentHeight(180);
		scroll.SetPropagateNaturalHeight(true);
		scroll.AddCssClass("frame");

		BodyHint = Label.New(BodyPlaceholder);
		BodyHint.AddCssClass("dim-label");
		BodyHint.Halign = Align.Start;
		BodyHint.Valign = Align.Start;
		BodyHint.MarginStart = 8;
		BodyHint.MarginTop = 6;
		// Without this the overlaid hint would take clicks meant for the text view underneath.
		BodyHint.SetCanTarget(false);

		var bodyFrame = Overlay.New();
		bodyFrame.SetChild(scroll);
		bodyFrame.AddOverlay(BodyHint);
		Append(bodyFrame);

		LimitLine = Label.New(ReviewModeLimit.BodyTooLong.Message);
		LimitLine.AddCssClass("error");
		LimitLine.Halign = Align.Start;
		LimitLine.SetVisible(false);
		Append(LimitLine);

		Thumbnails = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
		Thumbnails.SetVisible(false);
		Append(Thumbnails);

		PinList = GtkUi.Box(Gtk.Orientation.Vertical, 6);
		PinList.SetVisible(false);
		Append(PinList);

		var kinds = GtkUi.Box(Gtk.Orientation.Horizontal, 14);
		GtkA11y.SetLabel(kinds, "Kind");
		CheckButton? first = null;
		// The first button leads the radio group and the others join it. The array follows enum
		// order, which Refresh relies on when it zips buttons with kinds. Toggling fires on both
		// the button turning off and the one turning on, hence the GetActive check.
		Kinds = Enum.GetValues<ReviewKind>().Select(kind => {
			var button = CheckButton.NewWithLabel(kind.Label());
			if (first is null) first = button;
			else button.SetGroup(first);
			button.OnToggled += (_, _) => {
				if (!refreshing && button.GetActive()) session.SetKind(kind);
			};
			kinds.Append(button);
			return button;
		}).ToArray();
		Append(kinds);

		// Item positions follow enum order, so the selected index is cast straight to ReviewLane:
		// picking the second item gives (ReviewLane)1.
		Lane = DropDown.NewFromStrings([.. Enum.GetValues<ReviewLane>().Select(l => l.Label())]);
		Lane.Halign = Align.Start;
		GtkA11y.SetLabel(Lane, "Lane");
		Lane.OnNotify += (_, args) => {
			if (!refreshing && args.Pspec.GetName() == "selected") session.SetLane((ReviewLane)(int)Lane.GetSelected());
		};
		Append(Lane);

		var actions = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
		actions.MarginTop = 6;
		PinButton = Button.NewWithLabel(AddPins);
		PinButton.OnClicked += (_, _) => session.StartPinMode();
		actions.Append(PinButton);
		var spacer = GtkUi.Box(Gtk.Orientation.Horizontal, 0);
		spacer.Hexpand = true;
		actions.Append(spacer);
		Sending = Label.New("Sending…");
		Sending.AddCssClass("dim-label");
		Sending.SetVisible(false);
		actions.Append(Sending);
		CloseButton = Button.NewWithLabel("Close");
		CloseButton.OnClicked += (_, _) => session.Close();
		actions.Append(CloseButton);
		SendButton = Button.NewWithLabel("Send");
		SendButton.AddCssClass("suggested-action");
		SendButton.SetTooltipText(SendHelp);   // the Ctrl+Enter chord, named where the eye already is
		SendButton.OnClicked += (_, _) => session.Send();
		actions.Append(SendButton);
		Append(actions);

		// Runs last, once every widget exists, to load the session's current draft.
		Refresh();
	}

	/// <summary>
	/// A null buffer text counts as empty and shows the placeholder.
	/// </summary>
	private void FollowHint() => BodyHint.SetVisible(string.IsNullOrEmpty(Body.GetBuffer().Text));

	// Ctrl+Enter sends; Ctrl+V asks for a picture the clipboard cannot forward as text,
	// and falls through when the clipboard's text is what the paste shortcut should carry.
	private bool OnBodyKey(uint keyval, ModifierType state) {
		var ctrl = (state & ModifierType.ControlMask) != 0;
		// Returning true consumes the key so the text view never sees it. Returning false lets the
		// view's default handling run.
		if (ctrl && keyval is Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter) {
			session.Send();
			return true;
		}
		// While sending, Ctrl+V is not intercepted and falls through.
		if (ctrl && keyval is Gdk.Constants.KEY_v or Gdk.Constants.KEY_V && !session.IsSending) return PastePicture();
		return false;
	}

	/// <summary>
	/// Returns true only when it takes over the paste. If the clipboard offers any text format,
	/// text wins even when a picture is also offered. The picture arrives later through the
	/// callback, and a null result is dropped.
	/// </summary>
	internal bool PastePicture() {
		Clipboard? clipboard = Display.GetDefault()?.GetClipboard();
		if (clipboard is null) return false;
		var formats = clipboard.GetFormats();
		if (formats.ContainGtype(GObject.Type.String) || formats.ContainMimeType("text/plain;charset=utf-8")
			|| formats.ContainMimeType("text/plain")) return false;
		if (!formats.ContainGtype(Texture.GetGType()) && !formats.ContainMimeType("image/png")) return false;
		ClipboardTexture.Read(clipboard, image => {
			if (image is not null) session.AddPastedImage(image);
		});
		return true;
	}

	internal void Refresh() {
		refreshing = true;
		try {
			ReviewDraft draft = session.Draft;
			bool locked = session.IsSending;
			// Values are compared first, so an unchanged field is not rewritten. Rewriting it
			// would raise change notifications and replace what the user is typing.
			if (TitleEntry.GetText() != draft.Title) TitleEntry.SetText(draft.Title);
			if ((Body.GetBuffer().Text ?? "") != draft.Text) Body.GetBuffer().Text = draft.Text;
			FollowHint();
			TitleEntry.SetEditable(!locked);
			Body.SetEditable(!locked);
			// Length counts UTF-16 code units, the same measure used for the limit comparison.
			LimitLine.SetVisible(draft.Text.Length > ReviewModeLimit.MaxBodyCharacters);
			// This only ever switches the matching button on; the radio group turns the previous
			// one off.
			foreach ((CheckButton button, ReviewKind kind) in Kinds.Zip(Enum.GetValues<ReviewKind>())) {
				if (kind == draft.Kind && !button.GetActive()) button.SetActive(true);
				button.SetSensitive(!locked);
			}
			Lane.SetVisible(session.IsTeam);
			// The selected index equals the enum's integer value, so the cast goes through int to
			// uint.
			if (Lane.GetSelected() != (uint)(int)draft.Lane) Lane.SetSelected((uint)(int)draft.Lane);
			Lane.SetSensitive(!locked);
			RefreshNotice();
			RefreshImages(draft, locked);
			RefreshPins(draft, locked);
			// The window check only chooses the tooltip; whether the button works is up to
			// CanStartPinMode.
			bool hasWindow = session.Presentation.WindowId is { } id && host.HasWindow(id);
			PinButton.SetLabel(draft.Pins.Count == 0 ? AddPins : MorePins);
			PinButton.SetSensitive(session.CanStartPinMode);
			PinButton.SetTooltipText(hasWindow ? PinHelp : NoWindowHelp);
			SendButton.SetSensitive(session.CanSend);
			Sending.SetVisible(locked);
		} finally {
			refreshing = false;
		}
	}

	private void RefreshNotice() {
		ReviewNotice? notice = session.Notice;
		// The static Equals accepts null on either side, so an unchanged notice, including none,
		// skips the rebuild.
		if (Equals(notice, shownNotice)) return;
		shownNotice = notice;
		while (NoticeRow.GetFirstChild() is { } child) NoticeRow.Remove(child);
		switch (notice) {
		case ReviewNotice.Filed filed:
			var check = Image.NewFromIconName("emblem-ok-symbolic");
			check.AddCssClass("success");
			NoticeRow.Append(check);
			var text = Label.New(filed.Item.Confirmation(session.AppName, filed.Sent));
			text.SetWrap(true);
			text.SetXalign(0);
			NoticeRow.Append(text);
			// An Open button appears only for an https link.
			if (filed.Item.Url is { Scheme: "https" } url) {
				var open = Button.NewWithLabel("Open");
				open.AddCssClass("flat");
				open.OnClicked += (_, _) => OpenHttps(url);
				NoticeRow.Append(open);
			}
			NoticeRow.SetVisible(true);
			break;
		case ReviewNotice.Failed failed:
			var warn = Image.NewFromIconName("dialog-warning-symbolic");
			warn.AddCssClass("warning");
			warn.Valign = Align.Start;
			NoticeRow.Append(warn);
			var message = Label.New(failed.Message);
			message.SetWrap(true);
			message.SetXalign(0);
			message.Hexpand = true;
			NoticeRow.Append(message);
			NoticeRow.SetVisible(true);
			break;
		default:
			NoticeRow.SetVisible(false);
			break;
		}
	}

	// Reached from callbacks: a failing launcher must not escape into the main loop.
	// Only https leaves the panel.
	internal static bool OpenHttps(Uri uri) {
		if (uri is null || uri.Scheme != Uri.UriSchemeHttps) return false;
		try {
			// The launch is not awaited, so true means it was started. Only errors thrown
			// synchronously are caught here.
			global::Gtk.UriLauncher.New(uri.AbsoluteUri).LaunchAsync(null);
			return true;
		} catch (Exception error) when (error is not OutOfMemoryException) {
			return false;
		}
	}

	/// <summary>
	/// Rebuilds when the image id order or the pending count changes. A "Adding…" label follows the
	/// thumbnails while any picture is pending, so two images plus one pending give three children.
	/// </summary>
	private void RefreshImages(ReviewDraft draft, bool locked) {
		List<Guid> ids = [.. draft.Images.Select(i => i.Id)];
		if (!ids.SequenceEqual(shownImages) || shownPending != session.PendingImages) {
			shownImages = ids;
			shownPending = session.PendingImages;
			while (Thumbnails.GetFirstChild() is { } child) Thumbnails.Remove(child);
			foreach (ReviewDraftImage image in draft.Images) {
				var overlay = Overlay.New();
				var picture = Picture.New();
				// Without a store the picture stays empty but keeps its size and remove button.
				if (session.Store is { } store) picture.SetFilename(store.ImagePath(image));
				picture.SetContentFit(Gtk.ContentFit.Cover);
				picture.SetSizeRequest(64, 48);
				GtkA11y.SetLabel(picture, "Pasted picture");
				overlay.SetChild(picture);
				var remove = Button.NewFromIconName("window-close-symbolic");
				remove.AddCssClass("circular");
				remove.AddCssClass("osd");
				remove.Halign = Align.End;
				remove.Valign = Align.Start;
				remove.SetTooltipText("Remove picture");
				GtkA11y.SetLabel(remove, "Remove picture");
				Guid id = image.Id;
				remove.OnClicked += (_, _) => session.RemoveImage(id);
				overlay.AddOverlay(remove);
				Thumbnails.Append(overlay);
			}
			if (session.PendingImages > 0) {
				var pending = Label.New("Adding…");
				pending.AddCssClass("dim-label");
				Thumbnails.Append(pending);
			}
		}
		// Sensitivity is reapplied on every call, because a send can start or end without the row
		// changing.
		for (Widget? child = Thumbnails.GetFirstChild(); child is not null; child = child.GetNextSibling())
			child.SetSensitive(!locked);
		Thumbnails.SetVisible(Thumbnails.GetFirstChild() is not null);
	}

	/// <summary>
	/// Rows are numbered by position, so removing the first of three pins changes the id list and
	/// rebuilds the rest as pins 1 and 2.
	/// </summary>
	private void RefreshPins(ReviewDraft draft, bool locked) {
		List<Guid> ids = [.. draft.Pins.Select(p => p.Id)];
		if (!ids.SequenceEqual(shownPins)) {
			shownPins = ids;
			pinEntries.Clear();
			while (PinList.GetFirstChild() is { } child) PinList.Remove(child);
			for (int index = 0; index < draft.Pins.Count; index++) {
				ReviewPin pin = draft.Pins[index];
				int number = index + 1;
				var row = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
				var badge = Label.New(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
				badge.AddCssClass("lanvabex-review-pin");
				badge.Valign = Align.Center;
				GtkA11y.SetLabel(badge, $"Pin {number}");
				row.Append(badge);
				var entry = Entry.New();
				entry.SetPlaceholderText(PinPlaceholder);
				// Refresh is still running here, so this SetText is ignored by the handler below.
				entry.SetText(pin.Text);
				entry.Hexpand = true;
				GtkA11y.SetLabel(entry, $"About pin {number}");
				Guid id = pin.Id;
				entry.OnNotify += (_, args) => {
					if (!refreshing && args.Pspec.GetName() == "text") session.SetPinText(id, entry.GetText());
				};
				pinEntries[id] = entry;
				row.Append(entry);
				var remove = Button.NewFromIconName("list-remove-symbolic");
				remove.AddCssClass("flat");
				remove.SetTooltipText($"Remove pin {number}");
				GtkA11y.SetLabel(remove, $"Remove pin {number}");
				remove.OnClicked += (_, _) => session.RemovePin(id);
				row.Append(remove);
				PinList.Append(row);
			}
		}
		// A text change without any change to the ids reaches the existing entries through
		// pinEntries.
		foreach (ReviewPin pin in draft.Pins) {
			if (pinEntries.TryGetValue(pin.Id, out Entry? entry)) {
				if (entry.GetText() != pin.Text) entry.SetText(pin.Text);
				entry.SetEditable(!locked);
			}
		}
		// Each row's last child is its remove button; it is disabled while sending, while the
		// entries are only made read-only.
		for (Widget? row = PinList.GetFirstChild(); row is not null; row = row.GetNextSibling())
			row.GetLastChild()?.SetSensitive(!locked);
		PinList.SetVisible(draft.Pins.Count > 0);
	}
}
