using Markdly.Services;
using Markdly.Services.Editor;

namespace Markdly.Tests;

/// <summary>The editor's document jobs through the services MainWindow calls for them.</summary>
[Collection("app")]
public sealed class DocumentTests(StandInServer server)
{
    [Fact]
    public void Encrypted_text_comes_back_only_with_its_passphrase()
    {
        var path = EncryptionService.SuggestedEncryptedPath(Path.Combine(server.Home, "secret.md"));
        File.WriteAllBytes(path, EncryptionService.Encrypt("# Secret\n\nplans", "correct horse"));
        var data = File.ReadAllBytes(path);

        Assert.EndsWith(".md.mrkds", path);
        Assert.True(EncryptionService.IsEncrypted(data));
        Assert.Equal("# Secret\n\nplans", EncryptionService.Decrypt(data, "correct horse"));
        Assert.Throws<EncryptionException>(() => EncryptionService.Decrypt(data, "wrong horse"));
    }

    [Fact]
    public void A_plain_file_is_refused_as_encrypted()
        => Assert.Throws<EncryptionException>(() => EncryptionService.Decrypt("# plain"u8.ToArray(), "x"));

    [Theory]
    [InlineData(MarkdownFormatAction.Bold, 4, 4, "The **word** here")]
    [InlineData(MarkdownFormatAction.BulletList, 0, 0, "- The word here")]
    [InlineData(MarkdownFormatAction.Heading2, 5, 0, "## The word here")]
    public void Formatting_actions_rewrite_the_markdown(MarkdownFormatAction action, int start, int length, string expected)
        => Assert.Equal(expected, MarkdownFormatter.Apply("The word here", start, length, action).NewText);

    [Fact]
    public void Bold_on_a_bold_selection_takes_the_markers_off()
        => Assert.Equal("The word here", MarkdownFormatter.Apply("The **word** here", 6, 4, MarkdownFormatAction.Bold).NewText);

    [Fact]
    public void Font_size_on_a_span_whose_text_starts_on_the_next_line_keeps_the_markup_whole()
    {
        const string text = "<span style=\"font-size:1.15em\">\nword</span>";
        var result = SelectionFontSize.Step(text, text.IndexOf("word"), 4, 1);
        Assert.StartsWith("<span style=\"font-size:1.15em\">\n", result.NewText);
        Assert.Equal(result.NewText.Split("<span").Length, result.NewText.Split("</span>").Length);
        Assert.Equal("word", result.NewText.Substring(result.NewSelectionStart, result.NewSelectionLength));
    }

    [Fact]
    public void A_snippet_trigger_expands_with_variables_and_caret()
    {
        var snippets = new SnippetService();
        snippets.ReplaceAll([new Snippet { Name = "Sig", Trigger = ";sig", Body = "Regards, {{who}}{{cursor}} on {{date}}" }]);
        snippets.ReplaceVariables([new("who", "Ada")]);

        var (text, caret) = snippets.Expand(new SnippetService().Find(";sig")!, new DateTime(2026, 1, 5));

        Assert.Equal("Regards, Ada on 2026-01-05", text);
        Assert.Equal("Regards, Ada".Length, caret);
        Assert.Null(snippets.Find(";SIG"));
    }

    [Fact]
    public void Quick_open_lists_the_folders_markdown_newest_first_and_filters()
    {
        var root = Directory.CreateDirectory(Path.Combine(server.Home, "notes")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        Directory.CreateDirectory(Path.Combine(root, ".git"));
        Directory.CreateDirectory(Path.Combine(root, "node_modules"));
        string Write(string rel, int minutesAgo)
        {
            var p = Path.Combine(root, rel);
            File.WriteAllText(p, "x");
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-minutesAgo));
            return p;
        }
        var old = Write("old.md", 30);
        var fresh = Write("docs/fresh.markdown", 1);
        Write("image.png", 0);
        Write(".git/hidden.md", 0);
        Write("node_modules/dep.md", 0);

        var entries = QuickOpenIndex.Build(root, [old, Path.Combine(root, "gone.md")], CancellationToken.None);

        Assert.Equal([fresh, old], entries.Select(e => e.Path));
        Assert.Equal([fresh], QuickOpenIndex.Filter(entries, "FRESH docs").Select(e => e.Path));
    }

    [Fact]
    public void Regex_replace_sees_the_text_around_the_match()
    {
        global::Gtk.Module.Initialize();
        var text = "price: 10\ncost: 20";
        var bar = new Views.FindReplaceBar { GetText = () => text, SetText = t => text = t };
        var window = new global::Gtk.Window { Child = bar };
        window.Present();
        Widgets(bar).OfType<global::Gtk.CheckButton>().First(b => b.GetLabel() == ".*").SetActive(true);
        bar.Show(replace: true, selected: @"(?<=cost: )\d+");
        Widgets(bar).OfType<global::Gtk.Entry>().First().SetText("25");

        // An activated button clicks on a short GLib timeout, once it is shown.
        Widgets(bar).OfType<global::Gtk.Button>().First(b => b.GetLabel() == "Replace").Activate();
        for (var deadline = DateTime.UtcNow.AddSeconds(2); text.EndsWith("20") && DateTime.UtcNow < deadline; Thread.Sleep(10))
            GLib.MainContext.Default().Iteration(false);
        window.Destroy();

        Assert.Equal("price: 10\ncost: 25", text);
    }

    [Fact]
    public void A_snippet_added_in_the_editor_stays_selected()
    {
        // The editor's list rebuilds are posted to the GTK loop, as in the app.
        global::Gtk.Module.Initialize();
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        try
        {
            var vm = new ViewModels.SnippetsEditorViewModel(new SnippetService());
            _ = new Views.SnippetsEditorView(vm);
            // The second add runs with the first one's row selected in the list.
            for (var i = 0; i < 2; i++)
            {
                vm.AddSnippetCommand.Execute(null);
                for (var n = 0; n < 1000 && GLib.MainContext.Default().Iteration(false); n++) { }
                Assert.Same(vm.Snippets[^1], vm.Selected);
            }
        }
        finally
        {
            TalviDex.UiDispatcher.Initialize(action => action());
        }
    }

    private static IEnumerable<global::Gtk.Widget> Widgets(global::Gtk.Widget root)
    {
        yield return root;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            foreach (var w in Widgets(child))
                yield return w;
    }

    [Fact]
    public void Vim_gg_and_f_wait_for_their_second_key()
    {
        global::Gtk.Module.Initialize();
        var editor = new Views.Editor.MarkdownSourceEditor { Text = "line one\nline two" };
        editor.CaretIndex = editor.Text.Length;
        var vim = new VimModeController(editor, () => { }, () => { }) { IsEnabled = true };
        void Type(params Key[] keys)
        {
            foreach (var key in keys) vim.HandleKey(key, KeyModifiers.None);
        }

        Type(Key.G, Key.G, Key.D, Key.D);
        Assert.Equal("line two", editor.Text);
        Type(Key.F, Key.O, Key.X);
        Assert.Equal("line tw", editor.Text);
    }

    [Fact]
    public void Vim_dollar_from_gtk_moves_to_the_line_end()
    {
        // GTK sends the dollar keyval for Shift+4; the editor's key map hands it to vim as Shift+D4.
        global::Gtk.Module.Initialize();
        var editor = new Views.Editor.MarkdownSourceEditor { Text = "line one\nline two", CaretIndex = 0 };
        var vim = new VimModeController(editor, () => { }, () => { }) { IsEnabled = true };

        Assert.True(vim.HandleKey(Views.Editor.GdkKeyMap.MapKey(0x24), Views.Editor.GdkKeyMap.MapModifiers(Gdk.ModifierType.ShiftMask)));
        Assert.Equal("line one\nline two", editor.Text);
        Assert.Equal("line one".Length, editor.CaretIndex);
    }

    [Fact]
    public void Vim_keys_without_a_command_do_not_reach_the_editor_and_ctrl_c_copies()
    {
        global::Gtk.Module.Initialize();
        var editor = new Views.Editor.MarkdownSourceEditor { Text = "line one", CaretIndex = 0 };
        var vim = new VimModeController(editor, () => { }, () => { }) { IsEnabled = true };

        Assert.True(vim.HandleKey(Key.Q, KeyModifiers.None));
        Assert.True(vim.HandleKey(Key.D1, KeyModifiers.Shift));
        vim.HandleKey(Key.V, KeyModifiers.None);
        vim.HandleKey(Key.L, KeyModifiers.None);
        Assert.False(vim.HandleKey(Key.C, KeyModifiers.Control));
        Assert.Equal(VimModeController.VimMode.Visual, vim.Mode);
        Assert.True(vim.HandleKey(Key.Q, KeyModifiers.None));
        Assert.True(vim.HandleKey(Key.D5, KeyModifiers.None));
        Assert.True(vim.HandleKey(Key.D1, KeyModifiers.Shift));
        Assert.Equal("line one", editor.Text);
        Assert.Equal("l", editor.SelectedText);
    }

    [Fact]
    public void Vim_line_edits_stay_within_their_line()
    {
        global::Gtk.Module.Initialize();
        var editor = new Views.Editor.MarkdownSourceEditor { Text = "ab\n\ncd", CaretIndex = 1 };
        var vim = new VimModeController(editor, () => { }, () => { }) { IsEnabled = true };
        void Type(params Key[] keys)
        {
            foreach (var key in keys) vim.HandleKey(key, KeyModifiers.None);
        }

        Type(Key.D5, Key.X, Key.J, Key.X);
        vim.HandleKey(Key.X, KeyModifiers.Shift);
        Assert.Equal("a\n\ncd", editor.Text);
        Type(Key.A);
        Assert.Equal(2, editor.CaretIndex);
        Type(Key.Escape, Key.K, Key.C, Key.C);
        Assert.Equal("\n\ncd", editor.Text);
        Type(Key.Escape);
        vim.HandleKey(Key.G, KeyModifiers.Shift);
        Type(Key.Y, Key.Y, Key.P);
        Assert.Equal("\n\ncd\ncd", editor.Text);
        Assert.Equal(5, editor.CaretIndex);
        Type(Key.G, Key.G, Key.C, Key.J);
        Assert.Equal("\ncd\ncd", editor.Text);
    }

    [Fact]
    public void Source_editor_iterators_are_freed_by_gtk_after_collection()
    {
        // The editor's caret and selection reads hand GTK-filled iterators to owned handles; their
        // finalizers free them with gtk_text_iter_free, which aborted on memory GTK did not allocate.
        global::Gtk.Module.Initialize();
        var buffer = global::Gtk.TextBuffer.New(null);
        buffer.SetText("# Notes\n\nline two", -1);
        for (var round = 0; round < 3; round++)
        {
            for (var i = 0; i < 200; i++)
                Assert.Equal(i % 18, Services.Editor.GtkTextIterInterop.GetIterAtOffset(buffer, i % 18).GetOffset());
            Assert.Equal(2, Services.Editor.GtkTextIterInterop.GetEndIter(buffer).GetLine());
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
