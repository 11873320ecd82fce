using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Markdly.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace Markdly.Controls;

/// <summary>
/// The Markdly source editor: an AvalonEdit <see cref="TextEditor"/> with native undo/redo,
/// selection, clipboard, smooth wheel scrolling, list editing and a markdown syntax highlighter,
/// exposed through a TextBox-like surface.
/// </summary>
public sealed class MarkdownSourceEditor : UserControl
{
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool),
            typeof(MarkdownSourceEditor), new PropertyMetadata(false, OnIsReadOnlyChanged));

    private readonly TextEditor _inner;
    private MarkdownColorizer? _colorizer;
    private readonly DispatcherTimer _fenceDebounce;
    private const int FenceDebounceMs = 150;
    // The document the list-editing hooks are attached to.
    private TextDocument? _listDocument;
    private long? _changingListStart;
    private bool _changingIsStructural; 
    private bool _applyingListEdit;
    private int _suppressListRenumber;
    private bool _forwardingCommand;
    // Whether source highlighting is enabled (user preference).
    private Func<bool> _highlightEnabled = () => true;
    private readonly List<(TextAnchor Anchor, long? StartAt)> _pendingRenumber = new();
    // Wheel-scroll glide: each notch adds to a signed remaining-pixel target that's drained over a
    // few frames, so motion stays continuous, direction reversals cancel naturally, and rapid
    // scrolling accumulates into speed.
    private readonly MarkdownWheelScroll.Glide _glide = new();
    // What we last scrolled the editor to from the glide (NaN when no glide is in flight). Mid-
    // animation scrolls that didn't come from this glide (caret-driven, text edits, etc.) are
    // detected by ScrollOffsetChanged diverging from this value, and stop the glide.
    private double _wheelExpected = double.NaN;
    private bool _glideHooked;
    private TimeSpan _glideLastFrame;

    // Preview <-> source scroll sync (see SplitScrollSync), gated by an echo guard so a programmatic
    // sync scroll can't loop back to the other surface.
    private readonly SplitScrollSync.EchoGuard _syncEcho = new();

    public MarkdownSourceEditor()
    {
        _inner = new TextEditor
        {
            BorderThickness = new Thickness(0),
            // 24px horizontal editor padding.
            Padding = new Thickness(24, 20, 24, 20),
            FontSize = 14,
            FontFamily = new FontFamily("JetBrains Mono, Cascadia Code, Consolas, Courier New"),
            WordWrap = true,
            ShowLineNumbers = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _inner.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        _inner.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _inner.TextArea.SetResourceReference(TextArea.SelectionBrushProperty, "MarkdlyEditorSelectionBrush");
        _inner.TextArea.SetResourceReference(TextArea.SelectionForegroundProperty, "TextBrush");
        _inner.TextArea.TextView.SetResourceReference(TextView.LinkTextForegroundBrushProperty, "MarkdlyEditorLinkBrush");
        Content = _inner;
        _inner.PreviewMouseWheel += OnPreviewMouseWheel;
        _inner.TextArea.TextView.ScrollOffsetChanged += OnTextViewScrolledForWheel;
        Unloaded += (_, _) => StopGlide();

        // AvalonEdit's default scrollbar is rectangular white chrome; swap in the app's editor
        // ScrollBar style so the editor matches the reader.
        if (Application.Current?.TryFindResource("MarkdlyEditorScrollBar") is Style editorBar)
            _inner.Resources[typeof(ScrollBar)] = editorBar;
        ApplyThemeToEditorChrome();
        AppTheme.Changed += OnAppThemeChanged;
        // Remove-then-add keeps a single subscription when Loaded follows the constructor's
        // subscribe or an Unloaded/Loaded cycle.
        Loaded += (_, _) =>
        {
            AppTheme.Changed -= OnAppThemeChanged;
            AppTheme.Changed += OnAppThemeChanged;
            ApplyThemeToEditorChrome();
        };
        // Without this detach, every theme toggle on a closed editor strands its handler — AppTheme
        // keeps the control alive and the next switch fans out to it again (leak, and a wasted
        // highlight rebuild on toggle).
        Unloaded += (_, _) => AppTheme.Changed -= OnAppThemeChanged;

        _fenceDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FenceDebounceMs) };
        _fenceDebounce.Tick += (_, _) =>
        {
            // Stopping in Tick makes the timer one-shot per burst of edits.
            _fenceDebounce.Stop();
            _colorizer?.RebuildFenceState(_inner.Text ?? string.Empty);
            _inner.TextArea.TextView.Redraw();
        };

        // Restarting the timer on every change rebuilds fence state only after 150 ms without
        // edits.
        _inner.TextChanged += (_, _) =>
        {
            TextChanged?.Invoke(this, EventArgs.Empty);
            _fenceDebounce.Stop();
            _fenceDebounce.Start();
        };

        // The property callback fires only on change, so the inner editor is synced once to the
        // default here.
        _inner.IsReadOnly = IsReadOnly;

        _inner.TextArea.PreviewKeyDown += OnTextAreaPreviewKeyDown;
        // A swapped document needs the list hooks moved to it.
        _inner.DocumentChanged += (_, _) => AttachListDocument(_inner.Document);
        AttachListDocument(_inner.Document);

        RegisterEditCommands();
    }

    private void AttachListDocument(TextDocument? document)
    {
        // The same document is a no-op, so its handlers are never attached twice.
        if (ReferenceEquals(_listDocument, document)) return;
        if (_listDocument != null)
        {
            _listDocument.Changing -= OnListDocumentChanging;
            _listDocument.Changed -= OnListDocumentChanged;
            _listDocument.TextChanged -= OnListDocumentTextChanged;
        }
        // Pending anchors belong to the old document and would be resolved against the wrong text.
        _pendingRenumber.Clear();
        _listDocument = document;
        if (document == null) return;
        document.Changing += OnListDocumentChanging;
        document.Changed += OnListDocumentChanged;
        document.TextChanged += OnListDocumentTextChanged;
    }

    // Only user edits: renumbering and whole-buffer replacements suppress the hooks, and undo/redo
    // replays run while the document's UndoStack isn't accepting changes.
    private bool ListHooksListening(TextDocument document) =>
        !_applyingListEdit && _suppressListRenumber == 0 && document.UndoStack.AcceptChanges;

    private static bool IsStructural(DocumentChangeEventArgs e) =>
        HasLineBreak(e.RemovedText) || HasLineBreak(e.InsertedText);

    private static readonly char[] LineBreakChars = ['\n', '\r'];

    private static bool HasLineBreak(ITextSource? text) =>
        text is { TextLength: > 0 } && text.IndexOfAny(LineBreakChars, 0, text.TextLength) >= 0;

    // Captures the start number of the list around a line-structural change before it's applied.
    private void OnListDocumentChanging(object? sender, DocumentChangeEventArgs e)
    {
        // Reset first, so a flag left over from an ignored change can't make Changed queue a
        // renumber.
        _changingIsStructural = false;
        if (sender is not TextDocument document || !ListHooksListening(document)) return;
        if (!IsStructural(e)) return;
        _changingIsStructural = true;
        int line = document.GetLineByOffset(e.Offset).LineNumber - 1;
        // The start number is read before the change applies, because afterwards a split or joined
        // list may no longer show it.
        _changingListStart = MarkdownListEditing.ListStartNumber(new DocumentLines(document), line);
    }

    private void OnListDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (!_changingIsStructural || sender is not TextDocument document) return;
        // Consumed once, so each Changing pairs with at most one queued renumber.
        _changingIsStructural = false;
        QueueRenumber(document, e.Offset, _changingListStart);
    }

    // Anchors a pending renumber at the change so it follows the text until it's applied.
    private void QueueRenumber(TextDocument document, int offset, long? startAt)
    {
        var anchor = document.CreateAnchor(Math.Clamp(offset, 0, document.TextLength));
        // BeforeInsertion keeps the anchor at the start of text inserted at its offset, so it
        // stays on the line where the change began.
        anchor.MovementType = AnchorMovementType.BeforeInsertion;
        _pendingRenumber.Add((anchor, startAt));
    }

    // Runs the queued renumbers once the document's change has completed.
    private void OnListDocumentTextChanged(object? sender, EventArgs e)
    {
        // The Replace calls below raise TextChanged again; this flag keeps them from starting a
        // nested pass.
        if (_pendingRenumber.Count == 0 || _applyingListEdit)
            return;
        if (sender is not TextDocument document)
            return;
        // Snapshot and clear before replacing, because each Replace raises the document events
        // again while the batch is being walked.
        var batch = _pendingRenumber.ToArray();
        _pendingRenumber.Clear();
        _applyingListEdit = true;
        try
        {
            foreach (var (anchor, startAt) in batch)
            {
                // The anchor is deleted when the text around it was removed before the batch ran;
                // nothing is left to renumber there.
                if (anchor.IsDeleted)
                    continue;
                int line = document.GetLineByOffset(anchor.Offset).LineNumber - 1;
                var edits = MarkdownListEditing.Renumber(new DocumentLines(document), line, startAt);
                // Applied from last to first, so each replace leaves the locations of the edits
                // still to apply intact.
                for (int i = edits.Count - 1; i >= 0; i--)
                {
                    var edit = edits[i];
                    // Edit lines are 0-based and AvalonEdit line numbers 1-based.
                    var docLine = document.GetLineByNumber(edit.Line + 1);
                    document.Replace(docLine.Offset + edit.Column, edit.Length, edit.Number);
                }
            }
        }
        finally
        {
            _applyingListEdit = false;
        }
    }

    private void OnTextAreaPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only a bare Enter is taken over; modified Enter keeps the editor's default behaviour.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
            return;
        if (IsReadOnly || !IsEnabled)
            return;
        var area = _inner.TextArea;
        var document = _inner.Document;
        // With a selection, Enter falls back to the default replace-selection behaviour.
        if (document == null || !area.Selection.IsEmpty)
            return;
        int caret = area.Caret.Offset;
        var currentLine = document.GetLineByOffset(caret);
        int lineStart = currentLine.Offset;
        // The inserted break matches the line endings already used around this line.
        string? newLine = TextUtilities.GetNewLineFromDocument(document, currentLine.LineNumber);
        // A null result means the caret isn't in a list context, so default Enter handling
        // applies.
        if (MarkdownListEditing.Enter(
                new DocumentLines(document), currentLine.LineNumber - 1, caret - lineStart, newLine) is not
            { } edit)
        {
            return;
        }
        // One update groups the replace and caret move into a single undo step; the queued
        // renumber runs from TextChanged once the update closes.
        using (document.RunUpdate())
        {
            document.Replace(lineStart + edit.Column, edit.RemoveLength, edit.Insert);
            area.Caret.Offset = lineStart + edit.CaretColumn;
            QueueRenumber(document, area.Caret.Offset, null);
        }
        area.Caret.BringCaretToView();
        // Marking it handled stops AvalonEdit inserting its own newline on top of the list edit.
        e.Handled = true;
    }

    /// <summary>
    /// Hook for the host (<see cref="MainWindow"/>) to redirect editing commands — Undo/Cut/Paste
    /// etc. Receives the command name with a lower-case first letter ("undo", "cut", ...);
    /// the command counts as handled when it returns <c>true</c>.
    /// </summary>
    public Func<string, bool>? EditCommandRedirect { get; set; }

    /// <summary>
    /// Enabled-state half of <see cref="EditCommandRedirect"/>: returns the host's answer for the
    /// command name, or <see langword="null"/> to answer locally.
    /// </summary>
    public Func<string, bool?>? EditCommandRedirectCanExecute { get; set; }

    private void RegisterEditCommands()
    {
        Bind(ApplicationCommands.Undo, () =>
        {
            var undo = _inner.Document?.UndoStack;
            if (undo != null && undo.CanUndo)
            {
                undo.Undo();
                _inner.TextArea.Caret.BringCaretToView();
            }
        }, () => !IsReadOnly && CanUndo);
        Bind(ApplicationCommands.Redo, () =>
        {
            var undo = _inner.Document?.UndoStack;
            if (undo != null && undo.CanRedo)
            {
                undo.Redo();
                _inner.TextArea.Caret.BringCaretToView();
            }
        }, () => !IsReadOnly && CanRedo);
        Bind(ApplicationCommands.Cut, () => _inner.Cut(),
            () => !IsReadOnly && _inner.SelectionLength > 0);
        Bind(ApplicationCommands.Copy, () => _inner.Copy(),
            () => _inner.SelectionLength > 0);
        Bind(ApplicationCommands.Paste, () => _inner.Paste(),
            () => !IsReadOnly && ClipboardHasText());
        Bind(ApplicationCommands.SelectAll, () => Select(0, _inner.Document?.TextLength ?? 0),
            () => (_inner.Document?.TextLength ?? 0) > 0);
    }

    private void Bind(RoutedUICommand command, Action execute, Func<bool> canExecute)
    {
        // "Undo" -> "undo" etc. — the key the host's redirect delegates receive.
        string name = char.ToLowerInvariant(command.Name[0]) + command.Name.Substring(1);
        CommandBindings.Add(new CommandBinding(command,
            (_, e) =>
            {
                // Guard against re-dispatching `command` to the same bindings after already forwarding.
                if (_forwardingCommand)
                    return;

                if (EditCommandRedirect?.Invoke(name) == true)
                {
                    e.Handled = true;
                    return;
                }

                _forwardingCommand = true;
                try
                {
                    execute();
                }
                finally
                {
                    _forwardingCommand = false;
                }
                e.Handled = true;
            },
            (_, e) =>
            {
                // Leaving CanExecute unset during forwarding lets the inner editor's own answer
                // stand.
                if (_forwardingCommand)
                    return;

                // A non-null host answer overrides the local rule.
                e.CanExecute = EditCommandRedirectCanExecute?.Invoke(name) ?? canExecute();
                e.Handled = true;
            }));
    }

    // WPF clipboard can throw if the data object is in use elsewhere; assume paste is possible rather than crash the UI.
    private static bool ClipboardHasText()
    {
        try
        {
            return Clipboard.ContainsText();
        }
        catch
        {
            return true;
        }
    }

    private void OnAppThemeChanged(object? sender, EventArgs e)
    {
        ApplyThemeToEditorChrome();
        _colorizer?.RefreshPalette();
        _inner.TextArea.TextView.Redraw();
    }

    private void ApplyThemeToEditorChrome()
    {
        _inner.TextArea.Caret.CaretBrush = ResourceBrush("TextBrush", "#FAFAFA");

        // Relight needs a fresh Pen instance for new colors to land.
        var selectionBorder = new Pen(
            ResourceBrush("MarkdlyEditorSelectionBorderBrush", "#8C268559"), 1);
        // Frozen when possible so the pen can be shared without change tracking.
        if (selectionBorder.CanFreeze) selectionBorder.Freeze();
        _inner.TextArea.SelectionBorder = selectionBorder;

        // Repoint the ScrollBar tree's own SystemColors.ControlBrush resolution — no per-instance stamping.
        _inner.Resources[SystemColors.ControlBrushKey] = ResourceBrush("MarkdlyEditorScrollTrackBrush", "#2C2C2C");
    }

    private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MarkdownSourceEditor editor)
            editor._inner.IsReadOnly = (bool)e.NewValue;
    }

    private static Brush ResourceBrush(string key, string fallbackHex)
    {
        try
        {
            // A missing key, a value of another type or a lookup that throws all fall back to the
            // hex colour.
            if (Application.Current?.TryFindResource(key) is object raw)
            {
                if (raw is Brush brush) return brush;
                if (raw is Color color)
                {
                    var b = new SolidColorBrush(color);
                    b.Freeze();
                    return b;
                }
            }
        }
        catch { }

        var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        fallback.Freeze();
        return fallback;
    }

    /// <summary>Adapter so MarkdownListEditing's line scans walk the AvalonEdit document.</summary>
    private sealed class DocumentLines(TextDocument document) : IMarkdownLines
    {
        public int Count => document.LineCount;
        public string this[int index]
        {
            get
            {
                // Index is 0-based; the returned text excludes the line delimiter.
                var line = document.GetLineByNumber(index + 1);
                return document.GetText(line.Offset, line.Length);
            }
        }
    }

    /// <summary>
    /// Attaches the markdown colorizer on first call; <paramref name="enabled"/> decides whether
    /// the markup is highlighted. Later calls only replace the predicate.
    /// </summary>
    public void EnableSyntaxHighlighting(Func<bool> enabled)
    {
        _highlightEnabled = enabled;
        // The colorizer is created once; later calls only swap the predicate, which the colorizer
        // reads through the field.
        if (_colorizer != null) return;
        _colorizer = new MarkdownColorizer(
            () => _highlightEnabled(),
            () => _inner.FontFamily?.Source);
        // Fence state is built before the first render so highlighting is right immediately.
        _colorizer.RebuildFenceState(_inner.Text ?? string.Empty);
        _inner.TextArea.TextView.LineTransformers.Add(_colorizer);
        _inner.TextArea.TextView.Redraw();
    }

    public void RefreshHighlighting()
    {
        if (_colorizer == null) return;
        _colorizer.RebuildFenceState(_inner.Text ?? string.Empty);
        _inner.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Whole-buffer text. Setting it is a programmatic replace, so list renumbering is suppressed
    /// while it runs.
    /// </summary>
    public string Text
    {
        get => _inner.Text ?? string.Empty;
        set
        {
            // A counter rather than a flag, so nested suppressions restore correctly when one
            // ends.
            _suppressListRenumber++;
            try { _inner.Text = value ?? string.Empty; }
            finally { _suppressListRenumber--; }
        }
    }

    /// <summary>The live document; created on first access when missing.</summary>
    public TextDocument Document
    {
        get
        {
            // Created on access so callers never receive null.
            if (_inner.Document == null)
                _inner.Document = new TextDocument();
            return _inner.Document;
        }
        set
        {
            var doc = value ?? new TextDocument();
            if (ReferenceEquals(_inner.Document, doc)) return;
            _inner.Document = doc;
            // A new document needs its fence state rebuilt; list hooks follow through
            // DocumentChanged.
            RefreshHighlighting();
        }
    }

    public double VerticalOffset => _inner.VerticalOffset;

    public void ScrollToVerticalOffset(double offset) =>
        _inner.ScrollToVerticalOffset(offset);

    private void OnTextViewScrolledForWheel(object? sender, EventArgs e)
    {
        if (double.IsNaN(_wheelExpected))
            return;
        // A 1px tolerance absorbs rounding between the requested and the applied offset.
        if (Math.Abs(_inner.TextArea.TextView.VerticalOffset - _wheelExpected) <= 1)
            return;
        // Any other scroll during a glide cancels it, so the glide never fights the caret or an
        // edit.
        _wheelExpected = double.NaN;
        StopGlide();
    }

    private void WheelScrollTo(double offset)
    {
        // Set before scrolling, so the ScrollOffsetChanged check sees this as the glide's own
        // move.
        _wheelExpected = offset;
        _inner.ScrollToVerticalOffset(offset);
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Modified wheel input is left to other handlers.
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.None)
            return;
        var textView = _inner.TextArea.TextView;
        double maxOffset = Math.Max(0, _inner.ExtentHeight - _inner.ViewportHeight);
        double pixelsPerNotch = MarkdownWheelScroll.PixelsFor(
            e.Delta, SystemParameters.WheelScrollLines, _inner.ViewportHeight, textView.DefaultLineHeight);
        // Handled even when there's nothing to scroll, so AvalonEdit's own wheel scroll never runs
        // on top of the glide.
        e.Handled = true;
        if (pixelsPerNotch == 0 || maxOffset <= 0)
            return;
        // Starting from the offset the glide last set, not the live offset, keeps notches arriving
        // mid-glide stacking on the glide's own path.
        double baseOffset = double.IsNaN(_wheelExpected) ? _inner.VerticalOffset : _wheelExpected;
        // Whole notches glide; finer deltas jump straight to their target with no animation.
        if (MarkdownWheelScroll.IsNotch(e.Delta))
        {
            _glide.Add(baseOffset, pixelsPerNotch, maxOffset);
            if (!_glideHooked)
            {
                _glideHooked = true;
                _glideLastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnGlideFrame;
            }
        }
        else
        {
            double target = _glide.Add(baseOffset, pixelsPerNotch, maxOffset);
            StopGlide();
            WheelScrollTo(target);
        }
    }

    private void OnGlideFrame(object? sender, EventArgs e)
    {
        var renderTime = e is RenderingEventArgs r ? r.RenderingTime : TimeSpan.Zero;
        // Rendering can fire more than once with the same RenderingTime; repeats are skipped so
        // one frame isn't stepped twice.
        if (_glideLastFrame != TimeSpan.Zero && renderTime == _glideLastFrame)
            return;
        // The first frame has no previous time, so it assumes about one 60 Hz frame (16.7 ms).
        double deltaMs = _glideLastFrame == TimeSpan.Zero
            ? 16.7
            : (renderTime - _glideLastFrame).TotalMilliseconds;
        _glideLastFrame = renderTime;
        if (_glide.Target is not { } remaining)
        {
            StopGlide();
            return;
        }
        double baseOffset = double.IsNaN(_wheelExpected) ? _inner.VerticalOffset : _wheelExpected;
        double next = _glide.Step(baseOffset, deltaMs);
        WheelScrollTo(next);
        if (_glide.Target == null)
            StopGlide();
    }

    private void StopGlide()
    {
        _glide.Stop();
        // The glide state is always reset; the Rendering handler is detached only once, so
        // repeated calls are harmless.
        if (!_glideHooked)
            return;
        _glideHooked = false;
        CompositionTarget.Rendering -= OnGlideFrame;
    }

    /// <summary>
    /// Fires whenever the editor's scroll viewport moves (programmatic or wheel).
    /// Hosts that want to know "the user just scrolled the source surface" should
    /// listen here AND filter on <see cref="IsSyncScrollEcho"/>.
    /// </summary>
    public event EventHandler ScrollOffsetChanged
    {
        add => _inner.TextArea.TextView.ScrollOffsetChanged += value;
        remove => _inner.TextArea.TextView.ScrollOffsetChanged -= value;
    }

    /// <summary>True while the recent scroll event is the echo of a sync
    /// scroll this editor just sent to its peer. Hosts filter it out.</summary>
    public bool IsSyncScrollEcho => _syncEcho.IsEcho(DateTime.UtcNow);

    /// <summary>The 1-based line at the top of the text-view viewport plus the viewport's position
    /// within that line. AvalonEdit measures every line's real wrapped height, so tall wrapped prose
    /// and tiny lines both resolve correctly.</summary>
    public SplitScrollSync.TopLine GetTopLine()
    {
        var view = _inner.TextArea.TextView;
        var document = _inner.Document;
        if (document == null || document.LineCount == 0)
            return new SplitScrollSync.TopLine(1, 0);
        double vOffset = Math.Max(0, view.VerticalOffset);
        // Negative offsets are clamped to 0 before the lookup.
        var docLine = view.GetDocumentLineByVisualTop(vOffset); // measures & materializes through the top
        if (docLine == null)
            return new SplitScrollSync.TopLine(1, 0);
        var (lineTop, nextTop) = LineSpan(view, document, docLine.LineNumber);
        return SplitScrollSync.TopLineAt(vOffset, docLine.LineNumber, lineTop, nextTop);
    }

    /// <summary>Scrolls so that 1-based source <paramref name="line"/> sits at <paramref name="fraction"/>
    /// of its measured height from the viewport top. The offset is computed now; a second pass re-
    /// measures and re-applies once the render pipeline has laid out the line's real height.</summary>
    public void ScrollToTopLine(int line, double fraction)
    {
        var view = _inner.TextArea.TextView;
        var document = _inner.Document;
        if (document == null) return;

        // A sync is an instant scroll — kill any wheel glide, else it keeps drifting this scroll.
        StopGlide();

        line = Math.Clamp(line, 1, Math.Max(1, document.LineCount));
        void Apply()
        {
            var (lineTop, nextTop) = LineSpan(view, document, line);
            double target = SplitScrollSync.OffsetFor(fraction, lineTop, nextTop);
            // Offsets within half a pixel are skipped, which avoids a scroll event and a stray
            // echo mark.
            if (Math.Abs(view.VerticalOffset - target) < 0.5)
                return;
            // Mark the coming scroll as a sync echo so it isn't sent back to the other surface.
            _syncEcho.Expect(DateTime.UtcNow);
            _inner.ScrollToVerticalOffset(target);
        }

        Apply();

        // Re-measure pass: scrolling renders the target line and its neighbours, which can change
        // the document height above the viewport top, so the line's true position is only settled
        // after that render. Re-applying at Loaded priority converges onto the real geometry.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The deferred pass is dropped if the document was swapped or shortened before it ran.
            if (ReferenceEquals(_inner.Document, document) && line <= document.LineCount)
                Apply();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Y span (top..next-line-top) of 1-based source line <paramref name="lineNumber"/> in
    /// document coordinates — the span <see cref="SplitScrollSync.OffsetFor"/> interpolates. Measured
    /// on demand, so off-screen/unrealized lines are fine.</summary>
    private static (double LineTop, double NextTop) LineSpan(TextView view, TextDocument document, int lineNumber)
    {
        double lineTop = view.GetVisualTopByDocumentLine(lineNumber);
        // The last line has no next line, so its span ends at the document height.
        double nextTop = lineNumber < document.LineCount
            ? view.GetVisualTopByDocumentLine(lineNumber + 1)
            : view.DocumentHeight;
        return (lineTop, nextTop);
    }

    /// <summary>
    /// Replaces the entire buffer while keeping AvalonEdit's incremental-render advantage: it diffs
    /// the live document text against <paramref name="newText"/> to the smallest single replaced
    /// span (common prefix + common suffix) and applies <b>one</b> Replace over just that span — so
    /// the line-transformer/highlighter only re-tokenizes near the change instead of from scratch.
    /// </summary>
    public void ReplaceAllText(string newText)
    {
        // A programmatic replacement: list renumbering is suppressed while it runs.
        var document = _inner.Document;
        string incoming = newText ?? string.Empty;
        // With no document, the replace falls back to the Text setter.
        if (document == null)
        {
            Text = incoming;
            return;
        }
        string old = document.Text ?? string.Empty;
        // Identical text leaves the document untouched and adds no undo entry.
        if (string.Equals(old, incoming, StringComparison.Ordinal))
            return;

        int prefix = 0;
        int maxPrefix = Math.Min(old.Length, incoming.Length);
        while (prefix < maxPrefix && old[prefix] == incoming[prefix])
            prefix++;
        // When the common prefix stops just before a low surrogate, the pair's high half matched
        // but its low half differs; backing up one keeps the whole pair inside the replaced span.
        if (prefix > 0 && prefix < incoming.Length && char.IsLowSurrogate(incoming[prefix]))
            prefix--; // never split a surrogate pair at the boundary

        int suffix = 0;
        // Bounded by what's left after the prefix, so prefix and suffix never overlap. For example
        // "aa" to "aaa" gives prefix 2 and maxSuffix 0, so nothing is removed and "a" is inserted
        // at offset 2.
        int maxSuffix = Math.Min(old.Length - prefix, incoming.Length - prefix);
        while (suffix < maxSuffix && old[old.Length - 1 - suffix] == incoming[incoming.Length - 1 - suffix])
            suffix++;
        // The first matched suffix char is a low surrogate whose high half lies in the changed
        // span, so the suffix shrinks by one to keep the pair together.
        if (suffix > 0 && char.IsLowSurrogate(old[old.Length - suffix]))
            suffix--; // symmetric guard at the suffix boundary

        // Worked example: "abcXdef" to "abcYYdef" gives prefix 3 and suffix 3, so 1 char is
        // removed at offset 3 and "YY" is inserted.
        int removeLength = old.Length - prefix - suffix;
        string insert = incoming.Substring(prefix, incoming.Length - prefix - suffix);

        // The diff replace is a programmatic edit, so list renumbering stays off while it runs.
        _suppressListRenumber++;
        try
        {
            // A single Replace inside one update yields one change notification and one undo
            // entry.
            using (document.RunUpdate())
                document.Replace(prefix, removeLength, insert);
        }
        finally
        {
            _suppressListRenumber--;
        }
    }

    /// <summary>Caret offset, clamped to the document when set.</summary>
    public int CaretIndex
    {
        get => _inner.CaretOffset;
        set => _inner.CaretOffset = Clamp(value);
    }

    public int SelectionStart
    {
        get => _inner.SelectionStart;
        set
        {
            int start = Clamp(value);
            // The existing end is kept and pushed forward if the new start passes it.
            int end = Math.Max(start, SelectionEnd);
            SetSelection(start, end);
        }
    }

    public int SelectionLength
    {
        get => _inner.SelectionLength;
        set
        {
            int start = _inner.SelectionStart;
            // A negative length collapses to an empty selection.
            int length = Math.Max(0, value);
            SetSelection(start, start + length);
        }
    }

    private int SelectionEnd => _inner.SelectionStart + _inner.SelectionLength;

    public string SelectedText
    {
        get => _inner.SelectedText ?? string.Empty;
        set
        {
            var document = _inner.Document;
            if (document == null)
                return;

            // Start and length are clamped so Replace never runs past the document.
            int start = Math.Clamp(_inner.SelectionStart, 0, document.TextLength);
            int length = Math.Clamp(_inner.SelectionLength, 0, document.TextLength - start);
            string replacement = value ?? string.Empty;
            using (document.RunUpdate())
                document.Replace(start, length, replacement);

            // The caret lands just after the inserted text with no selection.
            int caret = Math.Min(start + replacement.Length, document.TextLength);
            _inner.Select(caret, 0);
        }
    }

    public void Select(int start, int length)
    {
        // Without a document, the length of Text bounds the clamp.
        int total = _inner.Document?.TextLength ?? (_inner.Text?.Length ?? 0);
        int safeStart = Math.Clamp(start, 0, total);
        int safeLength = Math.Clamp(length, 0, total - safeStart);
        _inner.Select(safeStart, safeLength);
    }

    public double FontSize
    {
        get => _inner.FontSize;
        set => _inner.FontSize = value;
    }

    public FontFamily FontFamily
    {
        get => _inner.FontFamily;
        set => _inner.FontFamily = value;
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool WordWrap
    {
        get => _inner.WordWrap;
        set
        {
            _inner.WordWrap = value;
            // With wrapping on, a horizontal scrollbar would never be needed.
            _inner.HorizontalScrollBarVisibility = value
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
        }
    }

    /// <summary>
    /// Focus goes to the TextArea so the caret receives keyboard input; being `new`, a call through
    /// a base-class reference still reaches UIElement.Focus.
    /// </summary>
    public new void Focus()
    {
        _inner.TextArea.Focus();
    }

    public void Undo()
    {
        _inner.Undo();
    }

    public void Redo()
    {
        _inner.Redo();
    }

    public bool CanUndo => _inner.Document?.UndoStack.CanUndo ?? false;

    public bool CanRedo => _inner.Document?.UndoStack.CanRedo ?? false;

    public event EventHandler? TextChanged;

    /// <summary>
    /// Reports 1 with no document, so callers clamping to LineCount get a valid range.
    /// </summary>
    public int LineCount => _inner.Document?.LineCount ?? 1;

    public int GetLineIndexFromCharacterIndex(int charIndex)
    {
        var doc = _inner.Document;
        if (doc == null)
            return 0;
        int offset = Math.Clamp(charIndex, 0, doc.TextLength);
        return doc.GetLineByOffset(offset).LineNumber - 1;
    }

    public int GetCharacterIndexFromLineIndex(int lineIndex)
    {
        var doc = _inner.Document;
        if (doc == null)
            return 0;
        // Out-of-range indices clamp to the first or last line instead of throwing.
        int line = Math.Clamp(lineIndex + 1, 1, Math.Max(1, doc.LineCount));
        return doc.GetLineByNumber(line).Offset;
    }

    public void ScrollToLine(int lineIndex)
    {
        int line = Math.Clamp(lineIndex + 1, 1, Math.Max(1, LineCount));
        _inner.ScrollToLine(line);
    }

    private int Clamp(int offset)
    {
        int total = _inner.Document?.TextLength ?? (_inner.Text?.Length ?? 0);
        return Math.Clamp(offset, 0, total);
    }

    private void SetSelection(int a, int b)
    {
        int total = _inner.Document?.TextLength ?? (_inner.Text?.Length ?? 0);
        // The endpoints may arrive in either order; they are sorted and clamped before selecting.
        int start = Math.Clamp(Math.Min(a, b), 0, total);
        int end = Math.Clamp(Math.Max(a, b), 0, total);
        _inner.Select(start, end - start);
    }
}
