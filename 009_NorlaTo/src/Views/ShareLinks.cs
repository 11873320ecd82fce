/*
 * Creates, copies and manages share links for screenshots through three GTK windows. Cloud calls
 * run with ConfigureAwait(false), and every widget change is then marshalled back through
 * UiDispatcher. CreateAndCopyAsync asks the cloud library for a link and then calls PresentMade.
 * PresentMade copies the URL, records analytics and opens the "Link copied" window. That window's
 * "Shared links" button opens the per-screenshot list. ShowAll keeps at most one account-wide list
 * alive in a static field, which is cleared when that window closes. All three windows are built
 * through NewDialogWindow, so they share styling, parenting and Escape-to-close.
 */
using Gdk;
using Gio;
using Gtk;
using TalviDex;
using NorlaTo.Gtk;
using NorlaTo.Services;
using NorlaTo.Utilities;
using static NorlaTo.Services.CloudLibraryService;
using static TalviDex.GtkUi;
using Application = Gtk.Application;
using Align = Gtk.Align;
using Orientation = Gtk.Orientation;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;
using WrapMode = Pango.WrapMode;

namespace NorlaTo.Views;

/// <summary>Make and manage share links: one rule, three GTK surfaces.</summary>
internal static class ShareLinks
{
    /// <summary>
    /// The one open account-wide window, or null. ShowAll sets it, and the window's Closed handler
    /// clears it.
    /// </summary>
    static AccountSharedLinksWindow? _accountWindow;
    
    /// <summary>Make a share link, copy it, and show the copied window. Failure says the truth.</summary>
    public static async Task CreateAndCopyAsync(
        NorlaToApp app, Window parent, string cloudId, string fileName,
        ShareLinkDuration duration)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // result is handled inside UiDispatcher.InvokeAsync.
        CloudResult<ShareLink> made = await app.CloudLibrary
            .CreateShareLinkAsync(cloudId, duration).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            // A result that reports Ok but carries no link is treated as a failure too. The alert
            // task is discarded, and the fixed text stands in when Error is null.
            if (!made.Ok || made.Value is null)
            {
                _ = PslyDialog.AlertAsync(parent, "Couldn't make a link",
                    made.Error ?? "Try again in a moment.");
                return;
            }

            // "library" is passed through unchanged as the analytics source for links made here.
            PresentMade(app, parent, cloudId, fileName, made.Value, duration, source: "library");
        }).ConfigureAwait(false);
    }
    
    /// <summary>Copy the URL, track, and present the copied window for a made link.</summary>
    internal static void PresentMade(
        NorlaToApp app, Window parent, string cloudId, string fileName,
        ShareLink link, ShareLinkDuration duration, string source)
    {
        // The URL is on the clipboard before the window appears, so closing the window at once
        // still leaves it copied.
        CopyText(link.Url);
        Analytics.Track("screenshot_shared", new Dictionary<string, object?>
        {
            ["method"] = "link",
            ["expires_in_hours"] = ShareLinkPolicy.Hours(duration),
            ["source"] = source,
        });
        // The server's expiry wins. Without one, the expiry is computed from the chosen duration
        // measured from now, so it is only as exact as the moment of presentation.
        DateTimeOffset expiresAt =
            link.ExpiresAt ?? ShareLinkPolicy.ExpiryFrom(duration, DateTimeOffset.UtcNow);
        // The sentence is worded in the user's local time zone and current culture.
        string sentence = ShareLinkPolicy.MadeSentence(duration, expiresAt,
            TimeZoneInfo.Local, System.Globalization.CultureInfo.CurrentCulture);
        new LinkCopiedWindow(app, parent, cloudId, fileName, link, sentence).Present();
    }

    /// <summary>Present the shared links list for one screenshot.</summary>
    public static void ShowList(
        NorlaToApp app,
        Window parent,
        string cloudId,
        string fileName)
    {
        new SharedLinksWindow(app, parent, cloudId, fileName).Present();
    }

    /// <summary>Copy text to the system clipboard; a failure is logged, never shown.</summary>
    internal static void CopyText(string text)
    {
        // When there is no default display, the null-conditional skips the copy without logging.
        // On an exception only the type name is logged, never the text being copied.
        try { Display.GetDefault()?.GetClipboard().SetText(text); }
        catch (Exception ex) { Log.Warn("Link copy failed: " + ex.GetType().Name, category: "library"); }
    }

    /// <summary>One account-wide list. At most one window; showing it again reloads it.</summary>
    public static void ShowAll(NorlaToApp app, Window parent)
    {
        // A second ShowAll does not open a new window: the existing one reloads its data and is
        // brought forward.
        AccountSharedLinksWindow? existing = _accountWindow;
        if (existing is not null)
        {
            existing.Reload();
            existing.Present();
            return;
        }

        var window = new AccountSharedLinksWindow(app, parent);
        _accountWindow = window;
        // The identity check stops a Closed event from an older window from clearing the field
        // once a newer window has replaced it.
        window.Closed += () =>
        {
            if (ReferenceEquals(_accountWindow, window)) _accountWindow = null;
        };
        window.Present();
    }

    /// <summary>
    /// Builds the common shell for all three windows: non-modal, fixed size, joined to the GTK
    /// application when one exists, and transient for the parent.
    /// </summary>
    internal static Window NewDialogWindow(Window parent, string title, int width)
    {
        LibraryCss.EnsureInstalled();
        var win = new Window
        {
            Title = title,
            Modal = false,
            Resizable = false,
        };
        Application? app = NorlaToApp.Instance?.GtkApplication;
        if (app is not null) win.Application = app;
        if (parent is not null) win.SetTransientFor(parent);
        win.AddCssClass("norlato-root");
        // A height of -1 leaves the height to GTK, so the window sizes to its content at the given
        // width.
        win.SetDefaultSize(width, -1);
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Only Escape is consumed. Other keys return false and reach the widgets, so Return
            // still activates the focused button.
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false; // Escape only; buttons keep Return.
            // Close is posted rather than called inside the key handler, and any exception it
            // throws is swallowed.
            UiDispatcher.Post(() => { try { win.Close(); } catch { } });
            return true;
        };
        win.AddController(keys);
        return win;
    }

    /// <summary>
    /// Left-aligned heading that wraps at about 44 characters.
    /// </summary>
    internal static Label Heading(string text)
    {
        var label = new Label { Wrap = true, MaxWidthChars = 44, Xalign = 0, Halign = Align.Start };
        label.AddCssClass("h2");
        label.SetText(text);
        return label;
    }

    /// <summary>
    /// Left-aligned secondary text that wraps at maxChars, which defaults to 56.
    /// </summary>
    internal static Label Muted(string text, int maxChars = 56)
    {
        var label = new Label { Wrap = true, MaxWidthChars = maxChars, Xalign = 0, Halign = Align.Start };
        label.AddCssClass("muted");
        label.SetText(text);
        return label;
    }

    /// <summary>The "Link copied" window: the URL, what it is for, and the next moves.</summary>
    sealed class LinkCopiedWindow
    {
        /// <summary>
        /// Owned dialog window. The class only builds it and presents it.
        /// </summary>
        readonly Window _win;

        public LinkCopiedWindow(
            NorlaToApp app, Window parent, string cloudId, string fileName,
            ShareLink link, string sentence)
        {
            _win = NewDialogWindow(parent, "Link copied", 460);
            Box root = Box(Orientation.Vertical, 12);
            root.MarginStart = 24;
            root.MarginEnd = 24;
            root.MarginTop = 22;
            root.MarginBottom = 20;

            root.Append(Heading("Link copied"));
            Box urlRow = Box(Orientation.Horizontal, 8);
            // A read-only entry shows the full URL and still lets the user select it.
            Entry entry = global::Gtk.Entry.New();
            entry.SetText(link.Url);
            entry.Editable = false;
            entry.Hexpand = true;
            entry.TooltipText = "The share link";
            urlRow.Append(entry);
            Button copy = global::Gtk.Button.NewWithLabel("Copy link");
            copy.AddCssClass("cta-secondary");
            // Copies again and relabels the button "Copied"; the label is never set back.
            copy.OnClicked += (_, _) => { CopyText(link.Url); copy.SetLabel("Copied"); };
            urlRow.Append(copy);
            root.Append(urlRow);
            root.Append(Muted(sentence));

            Box actions = Box(Orientation.Horizontal, 8);
            actions.Halign = Align.End;
            actions.MarginTop = 8;
            Button list = global::Gtk.Button.NewWithLabel("Shared links");
            list.AddCssClass("cta-secondary");
            list.OnClicked += (_, _) =>
            {
                // Opens the list for the same screenshot first, then posts the close of this
                // window.
                ShowList(app, parent, cloudId, fileName);
                UiDispatcher.Post(() => { try { _win.Close(); } catch { } });
            };
            actions.Append(list);
            Button done = global::Gtk.Button.NewWithLabel("Done");
            done.AddCssClass("cta-primary");
            done.OnClicked += (_, _) => UiDispatcher.Post(() => { try { _win.Close(); } catch { } });
            actions.Append(done);
            root.Append(actions);

            _win.SetChild(root);
            // Focus goes to Done each time the window shows, so Return dismisses it.
            _win.OnShow += (_, _) => done.GrabFocus();
        }

        public void Present() => _win.Present();
    }

    /// <summary>The shared links list for one screenshot: turn links off, Done.</summary>
    sealed class SharedLinksWindow
    {
        readonly NorlaToApp _app;
        readonly string _cloudId;
        readonly Window _win;
        readonly Box _list;
        readonly Spinner _spinner;
        readonly Label _status;
        readonly Button _retry;
        /// <summary>
        /// Toast whose widget is layered over the content, used to confirm a link was turned off.
        /// </summary>
        readonly Toast _toast = new();
        ScrolledWindow? _scroll;
        Button? _done;
        /// <summary>
        /// Number of rows currently in _list. ShowEmptyIfNone uses it to choose between the list
        /// and the empty message.
        /// </summary>
        int _rows;

        public SharedLinksWindow(
            NorlaToApp app, Window parent, string cloudId, string fileName)
        {
            _app = app;
            _cloudId = cloudId;
            _win = NewDialogWindow(parent, "Shared links", 520);
            Box root = Box(Orientation.Vertical, 12);
            root.MarginStart = 24;
            root.MarginEnd = 24;
            root.MarginTop = 22;
            root.MarginBottom = 20;

            root.Append(Heading("Shared links"));
            Label name = Muted(fileName);
            name.Ellipsize = Pango.EllipsizeMode.End;
            name.Wrap = false;
            root.Append(name);

            _spinner = global::Gtk.Spinner.New();
            _spinner.Halign = Align.Center;
            root.Append(_spinner);
            _status = Muted(string.Empty);
            _status.SetVisible(false);
            root.Append(_status);
            _retry = global::Gtk.Button.NewWithLabel("Try Again");
            _retry.AddCssClass("cta-secondary");
            _retry.Halign = Align.Start;
            _retry.SetVisible(false);
            // The retry task is discarded. LoadAsync resets the spinner and status itself.
            _retry.OnClicked += (_, _) => LoadAsync();
            root.Append(_retry);

            _list = Box(Orientation.Vertical, 8);
            var scroll = ScrolledWindow.New();
            _scroll = scroll;
            scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            // The list grows to its natural height up to 360 pixels and scrolls only vertically
            // beyond that.
            scroll.SetMaxContentHeight(360);
            scroll.SetPropagateNaturalHeight(true);
            scroll.SetChild(_list);
            root.Append(scroll);

            Button done = global::Gtk.Button.NewWithLabel("Done");
            done.AddCssClass("cta-primary");
            done.Halign = Align.End;
            done.MarginTop = 8;
            done.OnClicked += (_, _) => UiDispatcher.Post(() => { try { _win.Close(); } catch { } });
            root.Append(done);
            _done = done;

            var overlay = Overlay.New();
            overlay.SetChild(root);
            overlay.AddOverlay(_toast.Widget);
            _win.SetChild(overlay);
            // Loading starts in the constructor, before Present, so the spinner may already be
            // turning when the window appears.
            LoadAsync();
        }

        public void Present() => _win.Present();

        /// <summary>
        /// Runs in three stages: show the spinner on the UI thread, fetch the links off it, then
        /// rebuild the list on the UI thread.
        /// </summary>
        async Task LoadAsync()
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                _retry.SetVisible(false);
                _status.SetVisible(false);
                _spinner.SetVisible(true);
                _spinner.Start();
            }).ConfigureAwait(false);
            CloudResult<IReadOnlyList<ShareLink>> result = await _app.CloudLibrary
                .ListShareLinksAsync(_cloudId).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                _spinner.Stop();
                _spinner.SetVisible(false);
                // Reads the first child again after each removal, which empties the box without
                // holding a sibling pointer that removal would invalidate.
                for (Widget? child = _list.GetFirstChild(); child is not null; child = _list.GetFirstChild())
                    _list.Remove(child);
                // The count is reset with the rows, so a reload never counts links twice.
                _rows = 0;
                if (!result.Ok || result.Value is null)
                {
                    // On failure the list is hidden. When Error is null the status reads only the
                    // fixed prefix.
                    _scroll!.SetVisible(false);
                    _status.SetText("Couldn't load the links. " + result.Error);
                    _status.SetVisible(true);
                    _retry.SetVisible(true);
                    return;
                }
                foreach (ShareLink link in result.Value) AddRow(link);
                // Zero links hides the scroll area and shows the empty message instead.
                ShowEmptyIfNone();
                _done!.GrabFocus();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Shows the list when there are rows, otherwise shows "No active links." It never hides
        /// _status itself; LoadAsync does that at the start of each load.
        /// </summary>
        void ShowEmptyIfNone()
        {
            _scroll!.SetVisible(_rows > 0);
            if (_rows > 0) return;
            _status.SetText("No active links.");
            _status.SetVisible(true);
        }

        /// <summary>
        /// Adds one row per link and increments _rows. The "Turn off" handler captures this row so
        /// it can remove exactly this one.
        /// </summary>
        void AddRow(ShareLink link)
        {
            Box row = Box(Orientation.Horizontal, 12);
            row.AddCssClass("psly-link-row");
            Box text = Box(Orientation.Vertical, 4);
            text.Hexpand = true;
            var url = new Label { Xalign = 0, Halign = Align.Start, Selectable = true };
            url.AddCssClass("psly-link-url");
            url.SetText(link.Url);
            url.TooltipText = link.Url;
            url.Ellipsize = Pango.EllipsizeMode.End;
            url.MaxWidthChars = 40;
            text.Append(url);
            // Expiry and view-count labels, joined by a middle dot, e.g. "<expires label> · <views
            // label>".
            text.Append(Muted(ShareLinkPolicy.ExpiresLabel(link.ExpiresAt, DateTimeOffset.UtcNow) + " · " +
                              ShareLinkPolicy.ViewsLabel(link.ViewCount, link.MaxViews)));
            row.Append(text);

            Button off = global::Gtk.Button.NewWithLabel("Turn off");
            off.AddCssClass("cta-secondary");
            off.Valign = Align.Center;
            off.TooltipText = "Stop this link working now";
            off.OnClicked += async (_, _) =>
            {
                // The button is disabled while the revoke is in flight, so repeated clicks do not
                // send repeated requests.
                off.Sensitive = false;
                CloudResult<bool> revoked = await _app.CloudLibrary
                    .RevokeShareLinkAsync(_cloudId, link.Token).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    if (!revoked.Ok)
                    {
                        // On failure the button is enabled again, so the user can retry from the
                        // same row.
                        off.Sensitive = true;
                        _ = PslyDialog.AlertAsync(_win, "Couldn't turn the link off",
                            revoked.Error ?? "Try again in a moment.");
                        return;
                    }
                    // On success the row leaves the list and the count drops. When it reaches
                    // zero, ShowEmptyIfNone swaps in the empty message.
                    _list.Remove(row);
                    _rows--;
                    _toast.Show("Link turned off");
                    ShowEmptyIfNone();
                }).ConfigureAwait(false);
            };
            row.Append(off);
            _list.Append(row);
            _rows++;
        }
    }

    /// <summary>Every live link on the account: thumbnail, copy, turn off, Done.</summary>
    sealed class AccountSharedLinksWindow
    {
        /// <summary>
        /// Size in pixels of the thumbnail well, which keeps rows aligned whether or not a picture
        /// has loaded.
        /// </summary>
        const int ThumbW = 72;
        const int ThumbH = 48;

        readonly NorlaToApp _app;
        readonly Window _win;
        readonly Box _list;
        readonly ScrolledWindow _scroll;
        readonly Spinner _spinner;
        readonly Label _status;
        readonly Label _statusLine;
        readonly Button _action;
        readonly Button _done;
        /// <summary>
        /// Decoded thumbnails keyed by screenshot id, guarded by a lock because LoadThumb reads it
        /// from one place and fills it from another. Reload empties it, so each reload fetches
        /// thumbnails again.
        /// </summary>
        readonly Dictionary<string, Texture> Thumbs = new();
        /// <summary>
        /// Holds the load state, rows, error and generation. Render draws from it alone.
        /// </summary>
        readonly AccountSharedLinksModel _model = new();
        readonly Toast _toast = new();
        Action? _actionHandler;
        /// <summary>
        /// Set when a close is requested. Late callbacks check it so they do no work for a closed
        /// window.
        /// </summary>
        bool _closed;

        /// <summary>
        /// Raised from the close request; ShowAll uses it to clear its static field.
        /// </summary>
        public event Action? Closed;

        public AccountSharedLinksWindow(NorlaToApp app, Window parent)
        {
            _app = app;
            _win = NewDialogWindow(parent, "Shared links", 620);
            Box root = Box(Orientation.Vertical, 12);
            root.MarginStart = 24;
            root.MarginEnd = 24;
            root.MarginTop = 22;
            root.MarginBottom = 20;

            root.Append(Heading("Shared links"));
            _spinner = global::Gtk.Spinner.New();
            _spinner.Halign = Align.Center;
            root.Append(_spinner);
            _status = new Label { Wrap = true, MaxWidthChars = 56, Xalign = 0, Halign = Align.Start };
            _status.SetVisible(false);
            root.Append(_status);
            _statusLine = Muted(string.Empty);
            _statusLine.SetVisible(false);
            root.Append(_statusLine);
            _action = global::Gtk.Button.NewWithLabel("Try Again");
            _action.AddCssClass("cta-secondary");
            _action.Halign = Align.Start;
            _action.SetVisible(false);
            _action.OnClicked += (_, _) => _actionHandler?.Invoke();
            root.Append(_action);

            _list = Box(Orientation.Vertical, 8);
            _scroll = global::Gtk.ScrolledWindow.New();
            _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            _scroll.SetMaxContentHeight(420);
            _scroll.SetPropagateNaturalHeight(true);
            _scroll.SetChild(_list);
            _scroll.SetVisible(false);
            root.Append(_scroll);

            _done = global::Gtk.Button.NewWithLabel("Done");
            _done.AddCssClass("cta-primary");
            _done.Halign = Align.End;
            _done.MarginTop = 8;
            _done.OnClicked += (_, _) => UiDispatcher.Post(() => { try { _win.Close(); } catch { } });
            root.Append(_done);

            Overlay overlay = global::Gtk.Overlay.New();
            overlay.SetChild(root);
            overlay.AddOverlay(_toast.Widget);
            _win.SetChild(overlay);
            _win.OnCloseRequest += (_, _) =>
            {
                _closed = true;
                Closed?.Invoke();
                // Returning false lets the close go ahead.
                return false;
            };
            Reload();
        }

        public void Present() => _win.Present();

        /// <summary>Reload the list. While loading, the previous rows stay.</summary>
        public void Reload()
        {
            // The cache is emptied before the new load begins, so stale thumbnails are not reused.
            lock (Thumbs) Thumbs.Clear();
            // The model moves to its loading or signed-out state and returns a generation for this
            // load.
            int generation = _model.BeginLoad(_app.CloudLibrary.IsSignedIn);
            // Renders once straight away, so the spinner, or the sign-in prompt, shows before any
            // network call.
            Render();
            if (generation == 0) return; // signed out: no request
            // The fetch runs on the thread pool, and the result is brought back to the UI thread.
            _ = Task.Run(async () =>
            {
                CloudResult<IReadOnlyList<AccountShareLink>> result = await _app.CloudLibrary
                    .ListAccountShareLinksAsync().ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    // Apply is given the generation captured for this load. A false return, or a
                    // closed window, leaves the UI as it is.
                    if (_closed || !_model.Apply(generation, result)) return;
                    Render();
                }).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Resets every status widget, then shows the one that fits the model's state. Loading has
        /// no case of its own, only the spinner.
        /// </summary>
        void Render()
        {
            AccountSharedLinksState state = _model.State;
            bool loading = state == AccountSharedLinksState.Loading;
            // The spinner appears only when loading with no rows in the model, so a reload over
            // existing rows does not show it.
            _spinner.SetVisible(loading && _model.Rows.Count == 0);
            if (loading) _spinner.Start(); else _spinner.Stop();
            _status.SetVisible(false);
            _statusLine.SetVisible(false);
            _action.SetVisible(false);
            switch (state)
            {
                case AccountSharedLinksState.SignedOut:
                    // The action button opens the account settings tab instead of retrying.
                    ShowStatus("Sign in to see the links you've shared.", null,
                        "Sign in", () => _app.ShowSettingsAccountTab());
                    break;
                case AccountSharedLinksState.Failed:
                    // Retry binds Reload itself, so a click begins a new generation.
                    ShowStatus(AccountSharedLinksModel.FailedLine(_model.Error), null,
                        "Try Again", Reload);
                    break;
                case AccountSharedLinksState.Empty:
                    ShowStatus("No active links.", "Make one from a screenshot's menu or the markup editor.",
                        null, null);
                    break;
            }

            // While loading or after a failure, rows already shown stay.
            if ((state == AccountSharedLinksState.Loading || state == AccountSharedLinksState.Failed) &&
                _list.GetFirstChild() is not null)
            {
                _scroll.SetVisible(true);
                return;
            }
            // Otherwise the list is rebuilt from the model's rows, emptied by re-reading the first
            // child after each removal.
            for (Widget? child = _list.GetFirstChild(); child is not null; child = _list.GetFirstChild())
                _list.Remove(child);
            foreach (AccountShareLink link in _model.Rows) _list.Append(BuildRow(link));
            _scroll.SetVisible(_model.Rows.Count > 0);
            // Focus moves to Done only once a load has settled.
            if (!loading) _done.GrabFocus();
        }

        /// <summary>
        /// The secondary line and the action button are optional. When actionLabel is null, the
        /// button stays hidden as Render left it, and the old handler is kept but cannot be
        /// reached.
        /// </summary>
        void ShowStatus(string text, string? line, string? actionLabel, Action? action)
        {
            _status.SetText(text);
            _status.SetVisible(true);
            if (line is not null)
            {
                _statusLine.SetText(line);
                _statusLine.SetVisible(true);
            }
            if (actionLabel is not null)
            {
                _action.SetLabel(actionLabel);
                _actionHandler = action;
                _action.SetVisible(true);
            }
        }

        /// <summary>
        /// Builds one row: thumbnail, name and meta text, copy, turn off. The row is returned for
        /// Render to append.
        /// </summary>
        Widget BuildRow(AccountShareLink link)
        {
            Box row = Box(Orientation.Horizontal, 12);
            row.AddCssClass("psly-link-row");

            // A fixed-size well holds a placeholder icon. The picture is layered over it, so the
            // icon shows until a thumbnail paints.
            Box well = Box(Orientation.Vertical, 0);
            well.WidthRequest = ThumbW;
            well.HeightRequest = ThumbH;
            Image glyph = Image.NewFromIconName("image-x-generic-symbolic");
            glyph.SetPixelSize(20);
            glyph.AddCssClass("muted");
            glyph.Vexpand = true;
            glyph.Valign = Align.Center;
            well.Append(glyph);
            Overlay thumb = global::Gtk.Overlay.New();
            thumb.SetChild(well);
            thumb.AddCssClass("psly-link-thumb");
            thumb.Valign = Align.Center;
            // Clips the picture to the thumbnail's bounds.
            thumb.Overflow = Overflow.Hidden;
            var picture = global::Gtk.Picture.New();
            picture.ContentFit = ContentFit.Contain;
            picture.SetCanShrink(true);
            picture.AlternativeText = link.FileName;
            thumb.AddOverlay(picture);
            row.Append(thumb);
            LoadThumb(link.ScreenshotId, picture);

            Box text = Box(Orientation.Vertical, 4);
            text.Hexpand = true;
            text.Valign = Align.Center;
            var name = new Label { Xalign = 0, Halign = Align.Start, MaxWidthChars = 34 };
            name.AddCssClass("psly-link-name");
            name.SetText(link.FileName);
            name.Ellipsize = Pango.EllipsizeMode.End;
            // The tooltip puts the full file name and URL on two lines, since the name label is
            // ellipsized.
            name.TooltipText = $"{link.FileName}\n{link.Url}";
            text.Append(name);
            Label meta = Muted(AccountSharedLinksModel.Meta(link, TimeZoneInfo.Local,
                System.Globalization.CultureInfo.CurrentCulture));
            meta.Wrap = false;
            text.Append(meta);
            row.Append(text);

            Button copy = global::Gtk.Button.NewWithLabel("Copy link");
            copy.AddCssClass("cta-secondary");
            copy.Valign = Align.Center;
            // Copying here shows a toast instead of relabelling the button.
            copy.OnClicked += (_, _) => { CopyText(link.Url); _toast.Show("Link copied"); };
            row.Append(copy);

            Button off = global::Gtk.Button.NewWithLabel("Turn off");
            off.AddCssClass("cta-secondary");
            off.Valign = Align.Center;
            off.TooltipText = "Stop this link working now";
            off.OnClicked += async (_, _) =>
            {
                off.Sensitive = false;
                CloudResult<bool> revoked = await AccountSharedLinksModel
                    .TurnOffAsync(_app.CloudLibrary, link).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    // A revoke that finishes after the window closed is ignored.
                    if (_closed) return;
                    if (!revoked.Ok)
                    {
                        off.Sensitive = true;
                        _ = PslyDialog.AlertAsync(_win, "Couldn't turn the link off",
                            revoked.Error ?? "Try again in a moment.");
                        return;
                    }
                    // The link leaves the model first. The row is then removed only if it is still
                    // in _list, since a Render during the request may have rebuilt the list
                    // without it.
                    _model.Remove(link.Token);
                    if (ReferenceEquals(row.GetParent(), _list)) _list.Remove(row);
                    _toast.Show("Link turned off");
                    // Render runs only when this removal empties the model, to show the empty
                    // message; otherwise removing the row is enough.
                    if (_model.State == AccountSharedLinksState.Empty) Render();
                }).ConfigureAwait(false);
            };
            row.Append(off);
            return row;
        }

        /// <summary>
        /// Paints from the cache when it can. Otherwise it fetches on the thread pool, and two rows
        /// with the same screenshot id that miss together both fetch.
        /// </summary>
        void LoadThumb(string screenshotId, global::Gtk.Picture picture)
        {
            lock (Thumbs)
            {
                if (Thumbs.TryGetValue(screenshotId, out Texture? cached))
                {
                    picture.SetPaintable(cached);
                    return;
                }
            }
            _ = Task.Run(async () =>
            {
                byte[]? bytes = await _app.CloudLibrary.ThumbnailAsync(screenshotId).ConfigureAwait(false);
                // A null or empty response leaves the placeholder icon in place.
                if (bytes is not { Length: > 0 }) return;
                await UiDispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Decoding happens on the UI thread. An exception is logged by type name
                        // only, and the placeholder stays.
                        Texture texture = Texture.NewFromBytes(GLib.Bytes.New(bytes));
                        // The texture is cached even when the window has closed, but it is painted
                        // only into an open window.
                        lock (Thumbs) Thumbs[screenshotId] = texture;
                        if (!_closed) picture.SetPaintable(texture);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Shared links thumbnail failed: " + ex.GetType().Name, category: "library");
                    }
                }).ConfigureAwait(false);
            });
        }
    }
}
