/*
 * Builds the editor window's widget tree: a vertical shell stacking a hidden trial banner, the
 * document tab strip, the application bar, the nested content panes and the status bar. The caller
 * receives the widgets it needs through out parameters, while other widgets go straight into
 * fields. The toolbar and its overflow menu call the same format, font and copy handlers, so each
 * command has a button and a menu entry. Menu items reach their handlers through the window action
 * groups "more" and "cloud", which BuildMoreMenu and BuildCloudMenu create while the app bar is
 * built. The last helpers create document sessions and resolve a tab key to a session.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using TalviDex;
using TalviDex.ReviewMode;
using Gio;
using Gtk;
using Markdly.Models;
using Markdly.Gtk;
using Markdly.Services;
using Markdly.Utilities;
using Markdly.ViewModels;
using Markdly.Views.Editor;
using Action = System.Action;

namespace Markdly.Views;

public sealed partial class MainWindow : ApplicationWindow, IReviewDocumentWindow
{
    private Widget BuildEditorShell(
        out MarkdownSourceEditor editor, out VisualEditorView visual, out Label statusText, out Label versionText,
        out Label vimModeText, out FindReplaceBar findBar, out Label wordCountText, out Label fontReadout,
        out Button appearanceButton, out Box formatCluster, out Paned splitPaned, out Box appBarRow,
        out Box statusRow, out Button outlineButton, out Widget outlineColumn, out Box outlineList,
        out MenuButton moreButton)
    {
        // The shell fills the window in both directions; every later section is appended to it in
        // top-to-bottom order.
        Box shell = GtkUi.Box(Orientation.Vertical);
        shell.Hexpand = true;
        shell.Vexpand = true;

        // --- Trial banner + tab strip ------------------------------------
        //
        // Both are always present and toggled by visibility (SetVisible), so the
        // window layout stays stable.
        _trialBanner = GtkUi.Box(Orientation.Horizontal);
        _trialBanner.AddCssClass("md-trial-banner");
        _trialBanner.Hexpand = true;
        // The chip starts inside a hidden banner, and its offers request is forwarded to the view
        // model.
        _trialChip = new LanvabexTrialChip(TaldaTo.Offer.OfferTheme.For("markdly"))
        {
            Halign = Align.Center,
            Valign = Align.Center,
            Hexpand = true,
            MarginTop = 5,
            MarginBottom = 5
        };
        _trialChip.SeeOffersRequested += (_, _) => _vm.OpenOffersFromChip();
        _trialBanner.Append(_trialChip);
        _trialBanner.SetVisible(false);
        shell.Append(_trialBanner);

        // The close callbacks discard the returned task, so each close runs in the background.
        // When a rename ends, focus goes back to the editor field as it stands at that moment, and
        // then the tabs and the window title are refreshed.
        _tabStrip = new DocumentTabStrip
        {
            SelectRequested = SwitchTo,
            CloseRequested = session => _ = CloseSessionAsync(session),
            CloseOthersRequested = keep => _ = CloseOtherSessionsAsync(keep),
            NewRequested = () => FileNew(),
            CommitRename = CommitTabRename,
            RenameFinished = () =>
            {
                _editor.GrabFocus();
                SyncTabStrip();
                UpdateTitle();
            }
        };
        _tabStrip.SetName("markdly.tabs");
        shell.Append(_tabStrip);

        // --- Application bar ---------------------------------------------
        appBarRow = GtkUi.Box(Orientation.Horizontal);
        appBarRow.MarginStart = 14;
        appBarRow.MarginEnd = 14;
        appBarRow.MarginTop = 8;
        appBarRow.MarginBottom = 8;

        // View-mode switcher — a linked segmented control.
        Box viewSwitcher = GtkUi.Box(Orientation.Horizontal);
        viewSwitcher.AddCssClass("linked");
        viewSwitcher.Valign = Align.Center;
        // One ToolbarActions instance serves the view-mode buttons, undo/redo, appearance entries
        // and the cloud button, all bound to this window.
        ToolbarActions actions = new() { owner = this };
        foreach (string mode in ViewModeNames.Order)
        {
            Button btn = actions.CreateViewModeButton(ViewModeNames.Label(mode), ViewModeNames.Tooltip(mode), mode);
            // Only "preview" and "editor" are matched by name. Every other mode name, such as the
            // split view, is stored as the split button, so a later name in the order would
            // overwrite it.
            switch (mode)
            {
                case "preview": _viewPreviewBtn = btn; break;
                case "editor": _viewEditorBtn = btn; break;
                default: _viewSplitBtn = btn; break;
            }
            viewSwitcher.Append(btn);
        }
        appBarRow.Append(viewSwitcher);

        appBarRow.Append(VerticalSeparator());

        // Formatting toolbar: items that no longer fit move into its overflow menu.
        OverflowToolbar bar = new OverflowToolbar();
        formatCluster = bar.Widget;
        _undoButton = ToolbarButton("↶", "Undo (Ctrl+Z)");
        _undoButton.OnClicked += actions.OnUndoClicked;
        _redoButton = ToolbarButton("↷", "Redo (Ctrl+Shift+Z)");
        _redoButton.OnClicked += actions.OnRedoClicked;
        Box undoRedo = GtkUi.Box(Orientation.Horizontal, 2);
        undoRedo.Valign = Align.Center;
        undoRedo.Append(_undoButton);
        undoRedo.Append(_redoButton);
        // The closures below capture these locals, so each sensitivity check reads the button
        // created here.
        Button undoButton = _undoButton;
        Button redoButton = _redoButton;
        // The undo and redo menu entries follow the sensitivity of their toolbar buttons, so a
        // disabled button gives a disabled entry.
        bar.AddItem(undoRedo, "undo_redo",
            MenuItem("Undo (Ctrl+Z)", actions.Undo, () => undoButton.GetSensitive()),
            MenuItem("Redo (Ctrl+Shift+Z)", actions.Redo, () => redoButton.GetSensitive()));
        bar.AddSeparator(VerticalSeparator());

        // Each call makes a toolbar button and an overflow entry that both call ApplyFormat with
        // the same action. The button is returned so the caller can keep a reference, as it does
        // for bold.
        Button FormatItem(string id, string label, string tooltip, MarkdownFormatAction action, bool markup)
        {
            Button button = FormatButton(label, tooltip, action, markup);
            bar.AddItem(button, id, MenuItem(tooltip, () => ApplyFormat(action), null));
            return button;
        }

        _boldButton = FormatItem(
            string.Empty, "<b>B</b>", "Bold (Ctrl+B)", MarkdownFormatAction.Bold, true);
        _boldButton.AddCssClass("md-bold-button");
        FormatItem(
            "italic", "<i>I</i>", "Italic (Ctrl+I)", MarkdownFormatAction.Italic, true);
        FormatItem(
            "inline_code", "</>", "Inline code", MarkdownFormatAction.Code, false);
        FormatItem(
            "code_block", "▤", "Code block", MarkdownFormatAction.CodeBlock, false);
        FormatItem(
            "link", "🔗", "Link (Ctrl+K)", MarkdownFormatAction.Link, false);
        FormatItem(
            "table", "▦", "Table", MarkdownFormatAction.Table, false);
        FormatItem(
            "quote", "❝", "Blockquote", MarkdownFormatAction.Blockquote, false);
        FormatItem(
            "bullet_list", "•", "Bullet list", MarkdownFormatAction.BulletList, false);
        FormatItem(
            "numbered_list", "1.", "Numbered list", MarkdownFormatAction.NumberedList, false);
        FormatItem(
            "task_list", "☑", "Task list", MarkdownFormatAction.TaskList, false);
        FormatItem(
            "rule", "―", "Horizontal rule", MarkdownFormatAction.HorizontalRule, false);

        // This button is made by hand because its content is a drawn glyph rather than text. The
        // empty label is replaced by the glyph, so an accessible name is set for screen readers.
        Button pageBreakButton = FormatButton(
            string.Empty, "Page break", MarkdownFormatAction.PageBreak);
        pageBreakButton.SetChild(new PageBreakGlyph());
        AccessibleName.Set(pageBreakButton, "Insert page break");
        bar.AddItem(pageBreakButton, "page_break", MenuItem("Page break", () => ApplyFormat(MarkdownFormatAction.PageBreak), null));

        FormatItem("h1", "H1", "Heading 1", MarkdownFormatAction.Heading1, false);
        FormatItem("h2", "H2", "Heading 2", MarkdownFormatAction.Heading2, false);
        FormatItem("h3", "H3", "Heading 3", MarkdownFormatAction.Heading3, false);

        // Places the overflow control right after the heading buttons.
        bar.AddOverflow();   // ⋯ : the formatting items that no longer fit

        bar.AddSpacer();
        // AddFixed gives the outline toggle no menu entry, unlike the AddItem controls.
        outlineButton = ToolbarButton("☰", "Document outline");
        outlineButton.OnClicked += (_, _) => ToggleOutline();
        bar.AddFixed(outlineButton, "outline");
        outlineList = GtkUi.Box(Orientation.Vertical);

        Button copyButton = ToolbarButton("⧉", "Copy formatted (rich text)");
        // The button awaits the copy, while the menu entry starts it and discards the task.
        copyButton.OnClicked += async (_, _) => await CopyRichAsync();
        bar.AddItem(copyButton, "copy_formatted", MenuItem("Copy formatted (rich text)", () => _ = CopyRichAsync(), null));

        bar.AddSeparator(VerticalSeparator());

        Button smallerButton = ToolbarButton("A−", "Smaller text");
        smallerButton.OnClicked += (_, _) => StepFont(-1);
        // Starts at "14", the same value used as the editor font size when Settings is null.
        fontReadout = Label.New("14");
        fontReadout.AddCssClass("muted");
        fontReadout.WidthRequest = 20;
        fontReadout.Valign = Align.Center;
        Button largerButton = ToolbarButton("A+", "Larger text");
        largerButton.OnClicked += (_, _) => StepFont(1);
        Box textSize = GtkUi.Box(Orientation.Horizontal, 2);
        textSize.Valign = Align.Center;
        textSize.Append(smallerButton);
        textSize.Append(fontReadout);
        textSize.Append(largerButton);
        // The whole A−/readout/A+ group is one toolbar item, with two menu entries that step the
        // size by −1 and +1.
        bar.AddItem(textSize, "text_size", MenuItem("Smaller text", () => StepFont(-1), null), MenuItem("Larger text", () => StepFont(1), null));
        bar.AddSeparator(VerticalSeparator());
        // Clicking the button cycles the modes, while the overflow offers the three modes as
        // separate entries.
        appearanceButton = ToolbarButton("◐ Auto", "Appearance: Auto / Light / Dark");
        appearanceButton.OnClicked += (_, _) => CycleAppearance();
        bar.AddItem(appearanceButton, "appearance", actions.AppearanceEntry("Auto"), actions.AppearanceEntry("Light"), actions.AppearanceEntry("Dark"));

        wordCountText = Label.New("0 words");
        wordCountText.AddCssClass("muted");
        wordCountText.MarginStart = 8;
        wordCountText.MarginEnd = 8;
        wordCountText.Valign = Align.Center;
        // Out parameters can't be captured by a lambda in C#, so the entry reads the label through
        // this local copy.
        Label wordCount = wordCountText;
        // The entry's text comes from a function that reads the label's text when called, not a
        // string fixed here.
        bar.AddItem(wordCountText, "word_count", new OverflowToolbar.MenuEntry(() => wordCount.GetLabel(), null));

        bar.AddSeparator(VerticalSeparator());

        // Cloud library: a plain button until the document is added, then a menu.
        _cloudButton = ToolbarButton("☁ Add to Cloud", "Add this document to your cloud library");
        _cloudButton.AddCssClass("md-cloud-button");
        _cloudButton.OnClicked += actions.OnAddToCloudClicked;
        // The menu button starts hidden, and both cloud controls share one box, so switching which
        // one is visible keeps the same toolbar slot.
        _cloudMenuButton = new MenuButton();
        _cloudMenuButton.SetLabel("☁ In Cloud");
        _cloudMenuButton.TooltipText = "This document is in your cloud library";
        _cloudMenuButton.AddCssClass("flat");
        _cloudMenuButton.SetMenuModel(BuildCloudMenu());
        _cloudMenuButton.SetVisible(false);

        Box cloudGroup = GtkUi.Box(Orientation.Horizontal);
        cloudGroup.Valign = Align.Center;
        cloudGroup.Append(_cloudButton);
        cloudGroup.Append(_cloudMenuButton);

        // The toolbar reports through hasText whether the group is shown with its words, and
        // compact mode is set to the opposite. CloudWordsWidth is the width handed to the toolbar
        // for that choice.
        bar.AddCompacting(cloudGroup, "cloud", CloudWordsWidth, hasText => actions.SetCloudCompact(!hasText));

        appBarRow.Append(bar.Widget);

        // Right edge: the workspace toggle, review, the "more" menu and settings.
        Box right = GtkUi.Box(Orientation.Horizontal, 2);
        right.Valign = Align.Center;
        right.Append(VerticalSeparator());
        _workspaceToolbarButton = ToolbarButton("◧", "Toggle AI workspace");
        _workspaceToolbarButton.OnClicked += (_, _) => ToggleSidebar();
        right.Append(_workspaceToolbarButton);
        right.Append(CreateReviewButton());
        moreButton = new MenuButton();
        moreButton.SetLabel("⋯");
        moreButton.TooltipText = "More actions";
        moreButton.AddCssClass("flat");
        moreButton.SetMenuModel(BuildMoreMenu());
        right.Append(moreButton);
        Button settingsButton = Button.NewWithLabel("Settings");
        settingsButton.AddCssClass("flat");
        settingsButton.Valign = Align.Center;
        settingsButton.OnClicked += (_, _) => OpenSettingsOverlay();
        right.Append(settingsButton);
        appBarRow.Append(right);

        shell.Append(appBarRow);

        // --- Main content: editor + preview ------------------------------
        splitPaned = Paned.New(Orientation.Horizontal);
        splitPaned.Hexpand = true;
        splitPaned.Vexpand = true;
        splitPaned.MarginStart = 12;
        splitPaned.MarginEnd = 12;
        splitPaned.MarginBottom = 12;
        splitPaned.WideHandle = true;

        editor = new MarkdownSourceEditor();
        findBar = new FindReplaceBar();
        findBar.MarginStart = 8;
        findBar.MarginEnd = 8;
        findBar.MarginTop = 8;

        // The source editor goes below the find bar in the same column, so an open find bar pushes
        // the text down rather than covering it.
        Widget markdownEditor = editor;

        Box editorPanel = GtkUi.Box(Orientation.Vertical);
        editorPanel.AddCssClass("md-editor-panel");
        editorPanel.Hexpand = true;       // the Markdown pane fills its column
        editorPanel.Vexpand = true;
        editorPanel.Append(findBar);
        editorPanel.Append(markdownEditor);
        splitPaned.SetStartChild(editorPanel);
        splitPaned.SetResizeStartChild(true);
        splitPaned.SetShrinkStartChild(false);

        // Falls back to font size 14 when Settings is null, matching the readout's first value.
        visual = new VisualEditorView(VisualTheme(), Settings?.EditorFontSize ?? 14);
        Box previewColumn = GtkUi.Box(Orientation.Vertical);
        previewColumn.AddCssClass("md-preview-panel");
        previewColumn.Hexpand = true;
        previewColumn.Vexpand = true;
        // Hidden overflow clips the preview's content to its column.
        previewColumn.SetOverflow(Overflow.Hidden);
        previewColumn.Append(visual.Widget);
        splitPaned.SetEndChild(previewColumn);
        splitPaned.SetResizeEndChild(true);
        splitPaned.SetShrinkEndChild(false);

        // Outline column, hidden until the user toggles it.
        Box sideColumn = GtkUi.Box(Orientation.Vertical);
        // The outline's width request and the outline pane's first position below both use
        // OutlineSidebarWidth, so the divider starts right at the column's edge.
        sideColumn.WidthRequest = OutlineSidebarWidth;

        Box outlineWidget = sideColumn;
        outlineWidget.AddCssClass("md-outline-panel");
        outlineWidget.SetName("markdly.outline");
        Label outlineTitle = Label.New("Outline");
        outlineTitle.AddCssClass("section-title");
        outlineTitle.Halign = Align.Start;
        outlineTitle.MarginStart = 12;
        outlineTitle.MarginTop = 12;
        outlineTitle.MarginBottom = 8;
        outlineWidget.Append(outlineTitle);
        ScrolledWindow outlineScroller = new()
        {
            Hexpand = true,
            Vexpand = true
        };
        outlineScroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        outlineList.MarginStart = 4;
        outlineList.MarginEnd = 4;
        outlineScroller.SetChild(outlineList);
        outlineWidget.Append(outlineScroller);
        outlineWidget.SetVisible(false);
        outlineColumn = outlineWidget;

        // Outline column sits to the LEFT of the content, pushing it right.
        _outlinePaned = Paned.New(Orientation.Horizontal);
        _outlinePaned.Hexpand = true;
        _outlinePaned.Vexpand = true;
        _outlinePaned.SetStartChild(outlineWidget);
        _outlinePaned.SetResizeStartChild(false);
        _outlinePaned.SetShrinkStartChild(false);
        _outlinePaned.SetEndChild(splitPaned);
        _outlinePaned.SetResizeEndChild(true);
        _outlinePaned.SetShrinkEndChild(true);
        _outlinePaned.SetPosition(OutlineSidebarWidth);

        // The workspace service is built with the view model's analytics handle and is given to
        // the sidebar below.
        _agentWorkspace = new AgentWorkspaceService(_vm.Analytics);
        _workspaceSidebar = new AgentWorkspaceSidebar(
            _agentWorkspace,
            () =>
            {
                // The sidebar gets its root folder from the active session. For a saved file at
                // docs/a.md, the folder is docs, and the result is the root that
                // ProjectContextResolver finds above it, or docs itself when none is found. A new
                // file, or a null directory, falls back to the process's current directory.
                DocumentSession? session = SessionFor(null);
                string folder = !string.IsNullOrWhiteSpace(session?.FilePath)
                    ? Path.GetDirectoryName(session.FilePath) ?? Environment.CurrentDirectory
                    : Environment.CurrentDirectory;
                return ProjectContextResolver.Find(folder)?.RootPath ?? folder;
            },
            OpenFromSidebarAsync,
            ToggleSidebar,
            () => this);
        _workspaceSidebar.SetName("markdly.workspace");

        // The panes nest as workspace | (outline | (editor | preview)), and only the innermost
        // pair shares space evenly.
        _shellPaned = Paned.New(Orientation.Horizontal);
        _shellPaned.Hexpand = true;
        _shellPaned.Vexpand = true;
        _shellPaned.SetStartChild(_workspaceSidebar);
        _shellPaned.SetResizeStartChild(false);
        _shellPaned.SetShrinkStartChild(false);
        _shellPaned.SetEndChild(_outlinePaned);
        _shellPaned.SetResizeEndChild(true);
        _shellPaned.SetShrinkEndChild(true);
        _shellPaned.SetPosition(WorkspaceSidebarWidth);
        // With no Settings the workspace starts hidden. When it is shown, the toolbar toggle gets
        // the accent class so its state is visible.
        bool workspaceVisible = Settings?.ShowAiWorkspace ?? false;
        _workspaceSidebar.SetVisible(workspaceVisible);
        if (workspaceVisible)
        {
            _workspaceToolbarButton?.AddCssClass("accent");
        }
        shell.Append(_shellPaned);

        // --- Status bar ---------------------------------------------------
        statusRow = GtkUi.Box(Orientation.Horizontal);
        statusRow.AddCssClass("md-status-row");
        statusRow.MarginStart = 16;
        statusRow.MarginEnd = 16;
        statusRow.MarginTop = 8;
        statusRow.MarginBottom = 8;
        // Ellipsizing at the end keeps a long status message from widening the window.
        statusText = Label.New(string.Empty);
        statusText.AddCssClass("muted");
        statusText.Halign = Align.Start;
        statusText.Hexpand = true;
        statusText.SetEllipsize(Pango.EllipsizeMode.End);
        statusText.SetName("markdly.status");
        statusRow.Append(statusText);
        vimModeText = Label.New(string.Empty);
        vimModeText.AddCssClass("accent");
        vimModeText.MarginEnd = 16;
        vimModeText.Valign = Align.Center;
        // The Vim mode label starts hidden and empty.
        vimModeText.Visible = false;
        statusRow.Append(vimModeText);
        versionText = Label.New(string.Empty);
        versionText.AddCssClass("muted");
        versionText.Valign = Align.Center;
        statusRow.Append(versionText);
        shell.Append(statusRow);

        return shell;
    }

    /// <summary>
    /// Shared look for text-labelled toolbar buttons: flat and centred vertically in the bar.
    /// </summary>
    private static Button ToolbarButton(string label, string tooltip)
    {
        Button button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.TooltipText = tooltip;
        button.Valign = Align.Center;
        return button;
    }

    /// <summary>
    /// With markup set, the label is parsed as Pango markup, so "&lt;b&gt;B&lt;/b&gt;" shows a bold
    /// B. Otherwise it is used as plain button text. Every click applies the given format action.
    /// </summary>
    private Button FormatButton(string label, string tooltip, MarkdownFormatAction action, bool markup = false)
    {
        Button button = Button.New();
        if (markup)
        {
            Label markupLabel = Label.New(null);
            markupLabel.SetUseMarkup(true);
            markupLabel.SetMarkup(label);
            button.SetChild(markupLabel);
        }
        else
        {
            button.SetLabel(label);
        }
        button.AddCssClass("flat");
        button.TooltipText = tooltip;
        button.Valign = Align.Center;
        button.OnClicked += (_, _) => ApplyFormat(action);
        return button;
    }

    /// <summary>
    /// The margins keep space on both sides and shorten the line top and bottom, so it doesn't
    /// reach the bar's edges.
    /// </summary>
    private static Separator VerticalSeparator()
    {
        Separator separator = Separator.New(Orientation.Vertical);
        separator.MarginStart = 6;
        separator.MarginEnd = 6;
        separator.MarginTop = 4;
        separator.MarginBottom = 4;
        return separator;
    }

    // The window-chrome "more" menu: File · Edit · View · diagnostics and
    // updates · legal links.
    private MenuModel BuildMoreMenu()
    {
        // The group must exist before any AddMoreAction call, since each call adds its action to
        // this field.
        _moreActions = SimpleActionGroup.New();

        AddMoreAction("new", async () => await FileNew());
        AddMoreAction("open", async () => await FileOpenAsync());
        AddMoreAction("save", async () => await FileSaveAsync());
        AddMoreAction("export", async () => await ExportAsync());
        AddMoreAction("encrypt", async () => await EncryptDocumentAsync());
        AddMoreAction("save_as", async () => await FileSaveAsAsync());
        AddMoreAction("rename", RenameActiveDocument);
        AddMoreAction("open_encrypted", async () => await OpenEncryptedFromPickerAsync());
        // Undo and redo run when Shell is null or not hard-blocked, and do nothing while it is
        // blocked.
        AddMoreAction("undo", () => { if (Shell?.IsHardBlocked != true) { _editor.Undo(); } });
        AddMoreAction("redo", () => { if (Shell?.IsHardBlocked != true) { _editor.Redo(); } });
        AddMoreAction("print", async () => await PrintDocumentAsync());
        AddMoreAction("quick_open", async () => await OpenQuickOpenAsync());
        AddMoreAction("find_in_folder", async () => await OpenWorkspaceSearchAsync());
        AddMoreAction("cloud_library", OpenCloudLibrary);
        AddMoreAction("copy_rich", () =>
        {
            Analytics?.Track("copy_rich_text", new Dictionary<string, object> { ["source"] = "menu" });
            _ = CopyRichAsync();
        });
        AddMoreAction("copy_html", CopyHtmlSource);
        AddMoreAction("full_screen", ToggleFullScreen);
        AddMoreAction("toggle_workspace", ToggleSidebar);
        AddMoreAction("snippets", OpenSnippetsEditor);
        AddMoreAction("vim", ToggleVimMode);
        // Both the diagnostics and the updates entries open the settings overlay.
        AddMoreAction("diagnostics", OpenSettingsOverlay);
        AddMoreAction("updates", OpenSettingsOverlay);
        AddMoreAction("privacy", () => PlatformLauncher.OpenUrl("https://vendor.example/privacy/markdly"));
        AddMoreAction("terms", () => PlatformLauncher.OpenUrl("https://vendor.example/terms/markdly"));
        // Inserting the group under "more" is what lets the menu's "more.<name>" strings below
        // reach these actions. A name in the menu must match a name registered above.
        InsertActionGroup("more", _moreActions);

        Menu menu = Menu.New();
        Menu file = Menu.New();
        file.Append("New (Ctrl+N)", "more.new");
        file.Append("Open… (Ctrl+O)", "more.open");
        file.Append("Save (Ctrl+S)", "more.save");
        file.Append("Save As…", "more.save_as");
        file.Append("Rename…", "more.rename");
        file.Append("Export… (Ctrl+E)", "more.export");
        file.Append("Encrypt Document…", "more.encrypt");
        file.Append("Open Encrypted…", "more.open_encrypted");
        // The recent-files submenu is held in a field and starts empty here.
        _recentSection = Menu.New();
        file.AppendSubmenu("Open Recent", _recentSection);
        file.Append("Print…", "more.print");
        file.Append("Quick Open… (Ctrl+P)", "more.quick_open");
        file.Append("Find in Folder…", "more.find_in_folder");
        file.Append("Cloud Library…", "more.cloud_library");
        menu.AppendSection(null, file);

        Menu edit = Menu.New();
        edit.Append("Undo (Ctrl+Z)", "more.undo");
        edit.Append("Redo (Ctrl+Shift+Z)", "more.redo");
        edit.Append("Copy as Rich Text", "more.copy_rich");
        edit.Append("Copy as HTML", "more.copy_html");
        menu.AppendSection(null, edit);
        Menu view = Menu.New();
        view.Append("Full Screen (F11)", "more.full_screen");
        view.Append("Show AI Workspace", "more.toggle_workspace");
        view.Append("Snippets…", "more.snippets");
        view.Append("Toggle Vim Mode", "more.vim");
        menu.AppendSection(null, view);
        Menu ops = Menu.New();
        ops.Append("Send Diagnostic Report…", "more.diagnostics");
        // The review-mode entry is placed between the diagnostics and update entries.
        ReviewModeGtk.AppendMenuItem(ops);
        ops.Append("Check for Updates…", "more.updates");
        menu.AppendSection(null, ops);
        Menu about = Menu.New();
        about.Append("Privacy Policy", "more.privacy");
        about.Append("Terms of Use", "more.terms");
        menu.AppendSection(null, about);
        return menu;
    }

    /// <summary>
    /// Registers a parameterless action whose activation ignores its arguments and calls the
    /// handler. An async lambda passed here becomes a fire-and-forget call.
    /// </summary>
    private void AddMoreAction(string name, Action handler)
    {
        SimpleAction action = SimpleAction.New(name, null);
        action.OnActivate += (_, _) => handler();
        _moreActions.AddAction(action);
    }

    private MenuModel BuildCloudMenu()
    {
        // As with the "more" group, the field must be set before the AddCloudAction calls use it.
        _cloudActions = SimpleActionGroup.New();
        AddCloudAction("update", () =>
        {
            // A null command or a failed CanExecute check leaves the click with no effect.
            if (_vm.UpdateCloudCommand?.CanExecute(null) ?? false)
            {
                _vm.UpdateCloudCommand.Execute(null);
            }
        });
        AddCloudAction("browse", OpenCloudLibrary);
        AddCloudAction("remove", () =>
        {
            if (_vm.RemoveFromCloudCommand?.CanExecute(null) ?? false)
            {
                _vm.RemoveFromCloudCommand.Execute(null);
            }
        });
        // Menu items use the "cloud." prefix set by this insertion.
        InsertActionGroup("cloud", _cloudActions);

        Menu menu = Menu.New();
        Menu group = Menu.New();
        group.Append("Update Now", "cloud.update");
        group.Append("Open Cloud Library", "cloud.browse");
        menu.AppendSection(null, group);
        // Removal sits in its own section, apart from the update and browse items.
        Menu remove = Menu.New();
        remove.Append("Remove from Cloud", "cloud.remove");
        menu.AppendSection(null, remove);
        return menu;
    }

    private void AddCloudAction(string name, Action handler)
    {
        SimpleAction action = SimpleAction.New(name, null);
        action.OnActivate += (_, _) =>
        {
            // Each cloud action first brings the window to the front and then runs its handler.
            BecomeFront();
            handler();
        };
        _cloudActions.AddAction(action);
    }

    /// <summary>
    /// A null or empty id gets a new GUID in "N" format, 32 hex digits without hyphens, and any
    /// other id is kept as given. The buffer comes from the editor field, so that field must be set
    /// before this is called.
    /// </summary>
    private DocumentSession NewSession(string? id = null) => new()
    {
        Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id,
        Buffer = _editor.CreateBuffer()
    };

    /// <summary>
    /// Does nothing while the tab strip hasn't been built yet; afterwards it passes the full
    /// session list and the active session.
    /// </summary>
    private void SyncTabStrip() => _tabStrip?.Sync(_sessions, _active);

    /// <summary>The session a tab/document command refers to; <c>null</c> means
    /// the active one, a string names a session by its id.</summary>
    private DocumentSession? SessionFor(object? key) => key switch
    {
        null => _active,
        string id => _sessions.FirstOrDefault(s => s.Id == id),
        _ => null
    };
}
