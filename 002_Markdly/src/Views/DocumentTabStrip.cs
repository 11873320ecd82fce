using TalviDex;
using Gio;
using GLib;
using GObject;
using Gtk;
using Markdly.Models;
using Markdly.Services;

namespace Markdly.Views;

/// <summary>
/// The in-window document strip (DESIGN.md §3): one tab per open document — the dirty dot,
/// the ellipsized name, a hover close — plus a "+" at the end, all within a horizontal scroller when the tabs
/// overflow (§12.6). Transparent over the surface so the tabs read as part of the titlebar band. Rebuilt only
/// when the tab set changes, so switching tabs or the dirty dot doesn't churn widgets.
/// </summary>
internal sealed class DocumentTabStrip : ScrolledWindow
{
    /// <summary>
    /// Per-tab widget handles and rename state, kept so Sync can update a tab in place without
    /// rebuilding it.
    /// </summary>
    private sealed class Tab
    {
        public DocumentSession Session = null!;
        public Box Root = null!;
        public Label Dot = null!;
        public Stack Stack = null!;
        public Label Title = null!;
        public Entry Entry = null!;
        public Button Close = null!;
        public PopoverMenu Menu = null!;
        public SimpleActionGroup Actions = null!;
        public bool Editing;

        /// Re-entrancy guard: finishing an edit stops it (fires notify::has-focus) and can re-fire
        /// activate; the commit path must be single-shot.
        public bool Committing;
    }

    private readonly Box _row;
    private readonly Button _newButton;
    private readonly List<Tab> _tabs = [];

    private const uint KeyEscape = 0xff1b;
    private const uint KeyReturn = 0xff0d;
    private const uint KeyIsoEnter = 0xfe34;
    private const uint KeyKpEnter = 0xff8d;

    public Action<DocumentSession>? SelectRequested { get; set; }
    public Action<DocumentSession>? CloseRequested { get; set; }
    public Action<DocumentSession>? CloseOthersRequested { get; set; }
    public System.Action? NewRequested { get; set; }

    /// Settle an inline rename; returns false to keep the editor open (e.g. invalid name).
    public Func<DocumentSession, string, bool>? CommitRename { get; set; }

    /// Fired when an inline rename ends (commit or cancel) so focus can return to the document.
    public System.Action? RenameFinished { get; set; }

    /// True while any tab has its rename editor open — the window's Escape handler closes documents
    /// otherwise, and would close a tab out from under the editor.
    public bool IsEditing => _tabs.Any(t => t.Editing);

    public DocumentTabStrip() : base(GtkUi.NoArgs)
    {
        AddCssClass("md-tabstrip");
        // External lets the strip scroll sideways when tabs overflow without showing a scrollbar.
        // Never keeps the strip's height fixed to the row.
        SetPolicy(PolicyType.External, PolicyType.Never);
        Hexpand = true;
        Vexpand = false;

        _row = GtkUi.Box(Orientation.Horizontal, 0);
        _row.MarginStart = 8;
        _row.MarginEnd = 8;
        _row.MarginTop = 4;
        _row.Valign = Align.End;

        _newButton = Button.NewWithLabel("+");
        _newButton.AddCssClass("flat");
        _newButton.AddCssClass("md-tab-new");
        _newButton.TooltipText = "New document (Ctrl+N)";
        _newButton.Valign = Align.Center;
        _newButton.OnClicked += (_, _) => NewRequested?.Invoke();

        SetChild(_row);
    }

    /// Apply the current session set and which tab is active.
    public void Sync(IReadOnlyList<DocumentSession> sessions, DocumentSession active)
    {
        // The strip is rebuilt when the count, order or identity of sessions differs, so
        // reordering sessions also rebuilds it. Otherwise only state is refreshed, so the existing
        // widgets and any open rename editor survive.
        if (!Matches(sessions)) Rebuild(sessions);

        foreach (var tab in _tabs)
        {
            // Tabs are matched to sessions by reference, not by name, so two documents with equal
            // names stay distinct.
            var isActive = ReferenceEquals(tab.Session, active);
            if (isActive) tab.Root.AddCssClass("active");
            else tab.Root.RemoveCssClass("active");
            tab.Dot.SetVisible(tab.Session.IsDirty);
            // While the editor is open the label is left alone. EndEdit refreshes it from
            // DisplayName when the edit ends.
            if (!tab.Editing)
            {
                var name = tab.Session.DisplayName;
                // Setting identical text is skipped so a Sync for a tab switch or a dirty-dot
                // change doesn't relayout every label.
                if (tab.Title.GetText() != name) tab.Title.SetText(name);
                tab.Title.TooltipText = tab.Session.FilePath ?? name;
            }
            if (isActive) tab.Title.RemoveCssClass("muted");
            else tab.Title.AddCssClass("muted");
        }
    }

    /// Open one tab's inline rename editor — from Ctrl+R, so the shortcut works even when the
    /// tab has lost its hover adornment.
    public void BeginRename(DocumentSession session)
    {
        // A session with no tab is ignored.
        var tab = _tabs.FirstOrDefault(t => ReferenceEquals(t.Session, session));
        if (tab is not null) BeginEdit(tab);
    }

    private bool Matches(IReadOnlyList<DocumentSession> sessions)
    {
        if (_tabs.Count != sessions.Count) return false;
        for (var i = 0; i < _tabs.Count; i++)
            if (!ReferenceEquals(_tabs[i].Session, sessions[i])) return false;
        return true;
    }

    private static Separator TabSeparator()
    {
        var sep = Separator.New(Orientation.Vertical);
        sep.AddCssClass("md-tab-sep");
        sep.MarginStart = 5;
        sep.MarginEnd = 5;
        sep.MarginTop = 6;
        sep.MarginBottom = 6;
        return sep;
    }

    private void Rebuild(IReadOnlyList<DocumentSession> sessions)
    {
        // The popover was attached with SetParent rather than appended, so removing the tab box
        // from the row does not detach it. It has to be unparented here, before the references are
        // dropped.
        foreach (var old in _tabs) old.Menu?.Unparent();
        _tabs.Clear();
        // The next sibling is read before Remove, because a removed child no longer links to the
        // rest of the row.
        for (var child = _row.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            _row.Remove(child);
            child = next;
        }

        foreach (var session in sessions)
        {
            // Separators go only between tabs, and one goes before the "+" when at least one tab
            // exists. With no sessions the row holds just the "+".
            if (_tabs.Count > 0) _row.Append(TabSeparator());
            var tab = BuildTab(session);
            _tabs.Add(tab);
            _row.Append(tab.Root);
        }

        if (_tabs.Count > 0) _row.Append(TabSeparator());
        // The same "+" button is reused across rebuilds. It was removed from the row above, so
        // appending it again is valid.
        _row.Append(_newButton);
    }

    private Tab BuildTab(DocumentSession session)
    {
        var tab = new Tab { Session = session };

        var root = GtkUi.Box(Orientation.Horizontal, 4);
        root.AddCssClass("md-tab");
        root.Valign = Align.Center;
        tab.Root = root;

        var dot = Label.New("•");   // U+2022 BULLET
        dot.AddCssClass("accent");
        dot.Valign = Align.Center;
        dot.SetVisible(false);
        tab.Dot = dot;
        root.Append(dot);

        var title = Label.New(session.DisplayName);
        title.SetEllipsize(Pango.EllipsizeMode.End);
        title.MaxWidthChars = 22;
        title.Valign = Align.Center;
        tab.Title = title;

        var entry = new Entry();
        entry.AddCssClass("md-tab-entry");
        // Caps what can be typed. Whether the name is valid is still decided by CommitRename.
        entry.MaxLength = 200;
        entry.WidthChars = 18;
        entry.Valign = Align.Center;
        tab.Entry = entry;

        // Label ↔ rename editor swap in the same slot with no relayout (DESIGN.md §12.9).
        var stack = new Stack();
        stack.SetHhomogeneous(false);
        stack.SetVhomogeneous(false);
        stack.AddNamed(title, "label");
        stack.AddNamed(entry, "edit");
        stack.SetVisibleChildName("label");
        tab.Stack = stack;
        root.Append(stack);

        var close = Button.NewWithLabel("✕");   // U+2715 MULTIPLICATION X
        close.AddCssClass("flat");
        close.AddCssClass("md-tab-close");
        close.TooltipText = "Close document (Ctrl+W)";
        close.Valign = Align.Center;
        tab.Close = close;
        close.OnClicked += (_, _) => CloseRequested?.Invoke(tab.Session);
        root.Append(close);

        // Hover: reveal the close mark (kept in layout, so tabs don't shift).
        var motion = EventControllerMotion.New();
        motion.OnEnter += (_, _) => root.AddCssClass("hovered");
        motion.OnLeave += (_, _) => root.RemoveCssClass("hovered");
        root.AddController(motion);

        // Left click anywhere on the tab selects it; double-click renames it (Finder/VS Code
        // pattern — DESIGN.md §12.7); right click pops the tab menu (§3).
        var click = GestureClick.New();
        click.SetButton(Gdk.Constants.BUTTON_PRIMARY);
        click.OnPressed += (_, args) =>
        {
            // Armed rename editor: a click is the editor's own gesture (caret placement, a click
            // elsewhere), not a tab switch or a rename restart.
            if (tab.Editing) return;
            // A double click first arrives as NPress 1, so the tab is selected before its rename
            // editor opens.
            if (args.NPress == 1) SelectRequested?.Invoke(tab.Session);
            else if (args.NPress == 2) BeginEdit(tab);
        };
        root.AddController(click);

        // The tab's own right-click menu (the document menubar is gone under chrome ownership).
        // Scoped actions live in a group on the tab widget so accelerator hint strings in the
        // menu show — the "app"/"win" group property would detach them (see AppMenu.cs).
        var actions = SimpleActionGroup.New();
        AddAction(actions, "rename", () => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { BeginEdit(tab); return false; })); // after the menu hands focus back
        AddAction(actions, "close", () => CloseRequested?.Invoke(tab.Session));
        AddAction(actions, "close_others", () => CloseOthersRequested?.Invoke(tab.Session));
        root.InsertActionGroup("tab", actions);
        tab.Actions = actions;

        var menu = Menu.New();
        menu.Append("Rename…", "tab.rename");
        menu.Append("Close", "tab.close");
        menu.Append("Close Others", "tab.close_others");
        var popover = PopoverMenu.NewFromModel(menu);
        popover.SetParent(root);
        popover.SetPosition(PositionType.Bottom);
        popover.SetHasArrow(false);
        tab.Menu = popover;

        var context = GestureClick.New();
        context.SetButton(Gdk.Constants.BUTTON_SECONDARY);
        context.OnPressed += (_, _) =>
        {
            // The tab is selected first, so the window's notion of the active document matches the
            // tab the menu acts on.
            SelectRequested?.Invoke(tab.Session);   // right-click names the tab it acts on
            popover.Popup();
        };
        root.AddController(context);

        // Rename editor keys (capture phase: the strip's Escape is also a close shortcut).
        var keys = EventControllerKey.New();
        // Capture phase lets the entry take Escape and Enter before the window's own shortcuts see
        // them. Returning true stops them from going any further.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, args) =>
        {
            switch (args.Keyval)
            {
                case KeyReturn or KeyIsoEnter or KeyKpEnter:
                    // When the name is rejected, the editor stays open and RenameFinished is not
                    // raised, so focus stays in the entry.
                    if (Commit(tab)) RenameFinished?.Invoke();
                    return true;
                case KeyEscape:
                    CancelEdit(tab);
                    RenameFinished?.Invoke();
                    return true;
                default:
                    return false;
            }
        };
        entry.AddController(keys);
        // Enter can reach Commit from both the key handler and activate. The Editing and
        // Committing checks in Commit make the second call a no-op.
        entry.OnActivate += (_, _) => { if (Commit(tab)) RenameFinished?.Invoke(); };

        // Clicking elsewhere stops the rename.
        var focus = EventControllerFocus.New();
        // Losing focus commits the rename. If the name is rejected, Commit grabs focus back and
        // the editor stays open.
        focus.OnLeave += (_, _) => Commit(tab);
        entry.AddController(focus);

        return tab;
    }

    private void BeginEdit(Tab tab)
    {
        // Opening an editor that is already open would reset the typed text, so a repeat request
        // is ignored.
        if (tab.Editing) return;
        var name = tab.Session.DisplayName;
        // Editing is set before the focus grab, so click and Sync handlers already treat the tab
        // as editing.
        tab.Editing = true;
        tab.Entry.SetText(name);
        tab.Stack.SetVisibleChildName("edit");
        tab.Entry.GrabFocus();
        // The region is selected after the focus grab, so this stem selection is the one that
        // stays rather than whatever selection focusing applies.
        tab.Entry.SelectRegion(0, DocumentRename.StemLength(name));
    }

    private bool Commit(Tab tab)
    {
        // Returns false without acting when no edit is open or a commit is already running. That
        // covers the focus-leave fired by EndEdit and a second Enter path.
        if (!tab.Editing || tab.Committing) return false;
        tab.Committing = true;
        try
        {
            var text = tab.Entry.GetText() ?? string.Empty;
            // With no handler attached, any text is accepted.
            if (!(CommitRename?.Invoke(tab.Session, text) ?? true))
            {
                // Returning focus keeps the editor armed after a rejection, including when the
                // rejection came from a focus-leave.
                tab.Entry.GrabFocus();
                return false;
            }
            EndEdit(tab);
            return true;
        }
        finally
        {
            tab.Committing = false;
        }
    }

    private void CancelEdit(Tab tab)
    {
        if (!tab.Editing) return;
        // Without this flag, the focus-leave fired by ending the edit would commit the text being
        // cancelled.
        tab.Committing = true; // ending the edit fires focus-leave, which must not commit
        try
        {
            EndEdit(tab);
        }
        finally
        {
            tab.Committing = false;
        }
    }

    private void EndEdit(Tab tab)
    {
        // Editing is cleared before the stack swap, so the focus-leave that the swap causes finds
        // nothing to commit.
        tab.Editing = false;
        tab.Title.SetText(tab.Session.DisplayName);
        tab.Stack.SetVisibleChildName("label");
    }

    private static void AddAction(SimpleActionGroup group, string name, System.Action handler)
    {
        var action = SimpleAction.New(name, null);
        action.OnActivate += (_, _) => handler();
        group.AddAction(action);
    }
}
