/*
 * Adds Vim-style modal editing on top of a MarkdownSourceEditor and decides, key by key, whether a
 * keystroke is consumed or passed on to the editor. HandleKey routes each key by the current mode.
 * Normal and Visual keys are turned into command characters that drive caret motions, operators,
 * yank and paste and mode changes. CommandLine keys build up a ":" command that runs on Enter.
 * Every text change goes through ReplaceRange, and the offset helpers (line ranges, word
 * boundaries) read the editor's Text again on each call. Pending-command fields carry state
 * between keystrokes until ResetPending clears them, and StatusChanged fires when the mode or the
 * command buffer changes.
 */
using Markdly.Services.Editor;
using Markdly.Views.Editor;
using ModifierKeys = Markdly.Services.Editor.KeyModifiers;

namespace Markdly.Services;

/// <summary>
/// Minimal Vim modal editing layered on a WPF <see cref="MarkdownSourceEditor"/>.
/// Normal / Insert / Visual / CommandLine modes plus a small subset of normal- and visual-mode commands:
/// hjkl/wbe0$gG motions (with counts), i a I A o O, x X D C Y, dd dw db d$ d0, yy y{motion},
/// f{c} t{c}, v + motion→d/y/c, p P, u, Ctrl+R (Redo), . (repeat last edit), Esc, and :w :q :wq :x.
/// Edits go through the editor's Undo/Redo helpers or direct caret/selection arithmetic with
/// <c>SelectedText = x</c> selection-replacement. Inert unless <see cref="IsEnabled"/> is true.
/// </summary>
internal sealed class VimModeController {
    /// <summary>
    /// Insert also serves as the resting mode while the controller is disabled, so a disabled
    /// controller and Insert mode both let typing through.
    /// </summary>
    public enum VimMode { Normal, Insert, Visual, CommandLine }

    private readonly MarkdownSourceEditor _editor;
    private readonly Action _save;
    private readonly Action _closeDocumentOrWindow;

    public event Action? StatusChanged;

    /// <summary>
    /// Starts in Insert because the controller begins disabled; the IsEnabled setter switches to
    /// Normal when enabled.
    /// </summary>
    private VimMode _mode = VimMode.Insert;
    private bool _isEnabled;
    /// <summary>
    /// Holds d, c or y after the operator key, until the next key supplies the motion or doubles
    /// the operator.
    /// </summary>
    private char? _pendingOperator;
    /// <summary>
    /// Digits typed so far, kept as text and parsed by Count, so "12" followed by j moves twelve
    /// lines.
    /// </summary>
    private string _pendingCount = "";
    /// <summary>
    /// Set by a first 'g' so that a second 'g' jumps to the document start; any other key just
    /// cancels it.
    /// </summary>
    private bool _awaitingG;
    private char? _pendingCharMotion; // 'f' or 't'
    /// <summary>
    /// Text from the last delete, change or yank that wrote the register; p and P read it back.
    /// </summary>
    private string _yankRegister = "";
    /// <summary>
    /// Chooses how PasteFromYank inserts the register: as whole lines above or below, or at the
    /// caret.
    /// </summary>
    private bool _yankIsLinewise;
    private string _commandBuffer = "";
    /// <summary>
    /// Closure replayed by '.'; each repeatable edit stores one that re-runs itself with the same
    /// arguments.
    /// </summary>
    private Action? _lastAction;

    public VimModeController(
        MarkdownSourceEditor editor,
        Action save,
        Action closeDocumentOrWindow) {
        _editor = editor;
        _save = save;
        _closeDocumentOrWindow = closeDocumentOrWindow;
    }

    public bool IsEnabled {
        get => _isEnabled;
        set {
            // Setting the same value again does nothing, so pending state is not lost and no extra
            // StatusChanged fires.
            if (_isEnabled == value) return;
            _isEnabled = value;
            ResetPending();
            // Turning Vim on lands in Normal; turning it off returns to Insert so plain typing is
            // not blocked.
            _mode = value ? VimMode.Normal : VimMode.Insert;
            StatusChanged?.Invoke();
        }
    }

    public VimMode Mode => _mode;

    /// <summary>
    /// Called when the editor's content is swapped out from under a still-enabled vim editor (a
    /// tab switch) rather than toggled off/on — clears any pending command state and drops back to
    /// Normal for the new document.
    /// </summary>
    public void ResetForDocumentSwitch() {
        ResetPending();
        _commandBuffer = "";
        // The anchor is a text offset into the previous document, so it is reset rather than
        // reused.
        _visualAnchor = 0;
        _mode = _isEnabled ? VimMode.Normal : VimMode.Insert;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// In CommandLine mode the status shows the command being typed, e.g. ":wq" before Enter.
    /// </summary>
    public string StatusLine => _mode switch {
        VimMode.Normal => "-- NORMAL --",
        VimMode.Insert => "-- INSERT --",
        VimMode.Visual => "-- VISUAL --",
        VimMode.CommandLine => ":" + _commandBuffer,
        _ => "",
    };

    /// <summary>
    /// Returns true if the key was consumed by Vim handling (let it NOT propagate to the
    /// editor's own InputBindings), false to let it through as a plain key.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys modifiers) {
        // Disabled means every key goes to the editor untouched.
        if (!_isEnabled) return false;

        // Escape is checked before the mode switch, so it is consumed in every mode, Insert
        // included.
        if (key == Key.Escape) {
            ExitToNormal();
            return true;
        }

        switch (_mode) {
            case VimMode.Insert:
                // Insert mode lets every non-Escape key through so it is typed normally.
                return false;
            case VimMode.Normal:
                return HandleNormal(key, modifiers);
            case VimMode.Visual:
                return HandleVisual(key, modifiers);
            case VimMode.CommandLine:
                HandleCommandLine(key, modifiers);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps a key plus Shift into the character Vim commands use: letters with case, digits,
    /// Shift+4 as '$', keypad digits, unshifted '.' for repeat, and ';' or, with Shift, ':'.
    /// Anything else yields null.
    /// </summary>
    private static char? CommandChar(Key key, ModifierKeys modifiers) {
        bool shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (key >= Key.A && key <= Key.Z) {
            char c = (char)('a' + (key - Key.A));
            return shift ? char.ToUpperInvariant(c) : c;
        }

        if (key >= Key.D0 && key <= Key.D9) {
            if (shift) {
                return key == Key.D4 ? '$' : null;
            }

            return (char)('0' + (key - Key.D0));
        }

        if (key >= Key.NumPad0 && key <= Key.NumPad9) {
            return (char)('0' + (key - Key.NumPad0));
        }

        return key switch {
            Key.OemPeriod when !shift => '.',
            Key.OemSemicolon => shift ? ':' : ';',
            _ => null
        };
    }

    /// <summary>
    /// Keys are checked in a fixed order: Ctrl combos first, then digits for the count, then a
    /// pending f/t target, a pending 'g', and a pending operator. Only after these is the key
    /// treated as a new command. So a digit typed while an operator is pending is still added to
    /// the count.
    /// </summary>
    private bool HandleNormal(Key key, ModifierKeys modifiers) {
        bool ctrl = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        char? ch = CommandChar(key, modifiers);

        // Keys with no command char, such as arrows, pass through to the editor. A shifted digit
        // other than Shift+4 has none either, but is swallowed so it is not typed.
        if (!ch.HasValue) return !ctrl && key >= Key.D0 && key <= Key.D9;

        char c = ch.Value;

        // Ctrl+R — Vim's "redo last undo". Other Ctrl+<letter> combos fall through unhandled so
        // they keep their normal behavior where one exists (e.g. Ctrl+S saves).
        if (ctrl && c == 'r') {
            _editor.Redo();
            return true;
        }
        if (ctrl) return false;

        if (char.IsDigit(c)) {
            // A leading 0 is the start-of-line motion, but after other digits it is part of the
            // count, so "10" is ten.
            if (c == '0' && _pendingCount.Length == 0) {
                MoveToStartOfLine();
                return true;
            }

            _pendingCount += c;
            return true;
        }

        if (_pendingCharMotion.HasValue) {
            // The key right after f or t is the target character, whatever letter it is.
            ApplyCharMotion(_pendingCharMotion.Value, c);
            _pendingCharMotion = null;
            ResetPending();
            return true;
        }

        if (_awaitingG) {
            _awaitingG = false;
            // Only "gg" moves; 'g' followed by anything else just drops the pending state.
            if (c == 'g') MoveToStartOfDocument();
            ResetPending();
            return true;
        }

        if (_pendingOperator.HasValue) {
            // After d, c or y the next key is the motion; ResetPending clears the operator either
            // way.
            ApplyOperatorMotion(_pendingOperator.Value, c);
            ResetPending();
            return true;
        }

        switch (c) {
            case 'h':
                MoveCaret(-Count());
                break;
            case 'l':
                MoveCaret(Count());
                break;
            case 'j':
                MoveCaretLines(Count());
                break;
            case 'k':
                MoveCaretLines(-Count());
                break;
            case 'w':
                MoveWordForward(Count());
                break;
            case 'b':
                MoveWordBackward(Count());
                break;
            case 'e':
                MoveWordEndForward(Count());
                break;
            case '$':
                MoveToEndOfLine();
                break;
            case 'g':
                // Returns before ResetPending so the pending 'g' survives until the next key.
                _awaitingG = true;
                return true;
            case 'G':
                MoveToEndOfDocument();
                break;
            case 'f':
                // Returns early so that the next key is read as the character to search for.
                _pendingCharMotion = 'f';
                return true;
            case 't':
                _pendingCharMotion = 't';
                return true;
            case 'i':
                SetMode(VimMode.Insert);
                break;
            case 'I':
                MoveToStartOfLine();
                SetMode(VimMode.Insert);
                break;
            case 'a':
                // 'a' moves past the caret char, clamped to the line end so an empty line keeps it.
                _editor.CaretIndex = Math.Min(_editor.CaretIndex + 1, LineEndLocation(_editor.CaretIndex));
                SetMode(VimMode.Insert);
                break;
            case 'A':
                MoveToEndOfLine();
                SetMode(VimMode.Insert);
                break;
            case 'o':
                OpenLineBelow();
                SetMode(VimMode.Insert);
                break;
            case 'O':
                OpenLineAbove();
                SetMode(VimMode.Insert);
                break;
            case 'x':
                DeleteCharForward(Count());
                break;
            case 'X':
                DeleteCharBackward(Count());
                break;
            case 'D':
                DeleteToEndOfLine();
                break;
            case 'C':
                DeleteToEndOfLine();
                SetMode(VimMode.Insert);
                break;
            case 'Y':
                YankLine();
                break;
            case 'v':
                // The anchor stays fixed while the other end of the selection moves; it starts as
                // an empty selection at the caret.
                _visualAnchor = _editor.CaretIndex;
                _editor.Select(_visualAnchor, _visualAnchor);
                SetMode(VimMode.Visual);
                break;
            case 'd' or 'c' or 'y':
                _pendingOperator = c;
                return true; // wait for the next key before resetting
            case 'p':
                PasteFromYank(after: true);
                break;
            case 'P':
                PasteFromYank(after: false);
                break;
            case 'u':
                _editor.Undo();
                break;
            case ':':
                // The buffer is cleared so that a command cancelled earlier does not leak into
                // this one.
                _commandBuffer = "";
                SetMode(VimMode.CommandLine);
                return true;
            case '.':
                // Returns early, so a pending count is left as it is while the last edit repeats
                // once.
                _lastAction?.Invoke();
                return true;
            default:
                // Unmapped letters and ; are swallowed, so they are not typed into the document.
                break;
        }

        // Commands that finish in one key clear the count and other pending state here.
        ResetPending();
        return true;
    }

    /// <summary>
    /// Visual mode ignores counts: each motion key moves the free end of the selection by one step.
    /// </summary>
    private bool HandleVisual(Key key, ModifierKeys modifiers) {
        char? maybeChar = CommandChar(key, modifiers);

        // Ctrl combos pass through unhandled, as in Normal mode, so Ctrl+C copies the selection.
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control) return false;
        // A shifted digit other than Shift+4 has no command char but is swallowed, not typed.
        if (!maybeChar.HasValue) return key >= Key.D0 && key <= Key.D9;

        char c = maybeChar.Value;

        switch (c) {
            case 'h':
                ExtendSelection(-1);
                break;
            case 'l':
                ExtendSelection(1);
                break;
            case 'j':
                ExtendSelectionByLine(1);
                break;
            case 'k':
                ExtendSelectionByLine(-1);
                break;
            case 'w':
                ExtendSelectionToWordForward();
                break;
            case 'b':
                ExtendSelectionToWordBackward();
                break;
            case '$':
                ExtendSelectionToEndOfLine();
                break;
            case '0':
                ExtendSelectionToStartOfLine();
                break;
            case 'd' or 'x':
                // d, x and c copy the selection into the register as characterwise text before
                // deleting it.
                _yankRegister = _editor.SelectedText;
                _yankIsLinewise = false;
                DeleteSelection();
                SetMode(VimMode.Normal);
                break;
            case 'c':
                _yankRegister = _editor.SelectedText;
                _yankIsLinewise = false;
                DeleteSelection();
                SetMode(VimMode.Insert);
                break;
            case 'y':
                _yankRegister = _editor.SelectedText;
                _yankIsLinewise = false;
                // After a yank the selection collapses to its start, as in Vim, and the mode
                // returns to Normal.
                _editor.CaretIndex = Math.Min(_editor.SelectionStart, _editor.Text.Length);
                _editor.Select(_editor.CaretIndex, _editor.CaretIndex);
                SetMode(VimMode.Normal);
                break;
            case 'v':
                // A second v drops the selection at its start without changing the text.
                _editor.Select(_editor.SelectionStart, _editor.SelectionStart);
                SetMode(VimMode.Normal);
                break;
            default:
                // Unmapped letters and digits are swallowed, so they are not typed over the selection.
                break;
        }

        return true;
    }

    private void HandleCommandLine(Key key, ModifierKeys modifiers) {
        // Enter runs the buffer, then clears it and returns to Normal whether or not the command
        // was known.
        if (key == Key.Enter) {
            ExecuteCommand(_commandBuffer);
            _commandBuffer = "";
            SetMode(VimMode.Normal);
            return;
        }

        if (key == Key.Back) {
            // Backspace on an empty buffer leaves command-line mode, as it does in Vim.
            if (_commandBuffer.Length == 0) {
                SetMode(VimMode.Normal);
                return;
            }

            _commandBuffer = _commandBuffer[..^1];
            StatusChanged?.Invoke();
            return;
        }

        char? ch = CommandLineChar(key, modifiers);

        if (!ch.HasValue) return;

        _commandBuffer += ch.Value;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Accepts only letters, unshifted digits and space, so a command such as ":wq" can be typed;
    /// other keys are ignored.
    /// </summary>
    private static char? CommandLineChar(Key key, ModifierKeys modifiers) {
        bool shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (key >= Key.A && key <= Key.Z) {
            char c = (char)('a' + (key - Key.A));
            return shift ? char.ToUpperInvariant(c) : c;
        }

        if (key >= Key.D0 && key <= Key.D9 && !shift)
            return (char)('0' + (key - Key.D0));

        if (key == Key.Space) return ' ';

        return null;
    }

    private void ExecuteCommand(string cmd) {
        // Surrounding spaces are trimmed, so " wq " behaves like "wq".
        switch (cmd.Trim()) {
            case "w":
                _save();
                break;
            case "q":
                _closeDocumentOrWindow();
                break;
            case "wq" or "x":
                _save();
                _closeDocumentOrWindow();
                break;
            default:
                // An unknown command beeps on the default GDK display if there is one, and
                // otherwise does nothing.
                global::Gdk.Display.GetDefault()?.Beep();
                break;
        }
    }

    /// <summary>
    /// <paramref name="motion"/> is either an implemented motion char (h j k l w b e 0 $), or a
    /// repeated operator char (dd, cc, yy). doubled-operator is linewise; cc keeps the line's newline.
    /// </summary>
    private void ApplyOperatorMotion(char op, char motion) {
        string text = _editor.Text;
        int pos = _editor.CaretIndex;

        // A doubled operator acts on the whole current line. For "ab\ncd" with the caret at 1, the
        // range is 0..3 and the register gets "ab\n". dd removes three chars, while cc removes
        // only the two content chars and keeps the newline.
        if (motion == op) {
            (int s, int e) = CurrentLineRangeWithNewline(pos);
            _yankRegister = text[s..e];
            _yankIsLinewise = true;
            if (op != 'y') {
                ReplaceRange(s, op == 'c' ? LineLengthNoNewline(s, e) : e - s, "");
                _editor.CaretIndex = Math.Min(s, _editor.Text.Length);
                if (op == 'c') SetMode(VimMode.Insert);
            }
            _lastAction = () => ApplyOperatorMotion(op, motion);
            return;
        }

        // Computes the far end of the motion from the caret. For "foo bar" at 0, w gives 4, so dw
        // deletes "foo ". Unknown motions give pos, which leads to a zero length and no edit.
        int target = motion switch {
            'w' => WordForwardLocation(pos),
            'b' => WordBackwardLocation(pos),
            'e' => WordEndForwardLocation(pos),
            '0' => LineStartLocation(pos),
            '$' => LineEndLocation(pos),
            'h' => Math.Max(0, pos - 1),
            'l' => Math.Min(text.Length, pos + 1),
            _ => pos
        };

        // 'j'/'k' motions for d/c/y act on whole lines
        if (motion == 'j' || motion == 'k') {
            ApplyLinewiseVerticalOperator(op, motion == 'j' ? 1 : -1, pos);
            return;
        }

        int start = Math.Min(pos, target);
        int length = Math.Abs(target - pos);
        // An empty range leaves the register, the text and the repeat action as they were.
        if (length <= 0) return;

        _yankRegister = text.Substring(start, length);
        _yankIsLinewise = false;
        if (op != 'y') {
            ReplaceRange(start, length, "");
            _editor.CaretIndex = Math.Min(start, _editor.Text.Length);
            if (op == 'c') SetMode(VimMode.Insert);
        }
        // The repeat closure keeps op and motion but uses the caret as it is when '.' is pressed.
        _lastAction = () => ApplyOperatorMotion(op, motion);
    }

    /// <summary>
    /// Covers the current line plus the line below (direction 1) or above (-1), newlines included.
    /// For "a\nb\nc" with the caret on the first line, dj spans 0..4 and yanks "a\nb\n".
    /// </summary>
    private void ApplyLinewiseVerticalOperator(char op, int direction, int start) {
        string text = _editor.Text;
        (int curStart, int curEnd) = CurrentLineRangeWithNewline(start);
        int rangeStart, rangeEnd;
        if (direction > 0) {
            // No line below, or no line above, means the operator does nothing and nothing is
            // recorded for repeat.
            if (curEnd >= text.Length) return;
            (_, int nextEnd) = CurrentLineRangeWithNewline(curEnd);
            rangeStart = curStart;
            rangeEnd = nextEnd;
        }
        else {
            if (curStart == 0) return;
            (int prevStart, _) = CurrentLineRangeWithNewline(curStart - 1);
            rangeStart = prevStart;
            rangeEnd = curEnd;
        }

        _yankRegister = text[rangeStart..rangeEnd];
        _yankIsLinewise = true;
        if (op != 'y') {
            // cj/ck keep the last line's newline, so the typed text does not join the next line.
            ReplaceRange(rangeStart, op == 'c' ? LineLengthNoNewline(rangeStart, rangeEnd) : rangeEnd - rangeStart, "");
            _editor.CaretIndex = Math.Min(rangeStart, _editor.Text.Length);
            if (op == 'c') SetMode(VimMode.Insert);
        }
        // The repeat starts from the caret at replay time, not from the original offset.
        _lastAction = () => ApplyLinewiseVerticalOperator(op, direction, _editor.CaretIndex);
    }

    private int Count() {
        // An empty or unparsable count (for example one too large for int) becomes 1; reading the
        // count also clears it.
        int n = int.TryParse(_pendingCount, out int parsed) ? parsed : 1;
        _pendingCount = "";
        return Math.Max(1, n);
    }

    private void MoveCaret(int delta) {
        // Clamped to 0..Text.Length, so h at offset 0 or l at the end stays put; it can cross
        // newlines.
        int newPos = Math.Max(0, Math.Min(_editor.Text.Length,
            _editor.CaretIndex + delta));
        _editor.CaretIndex = newPos;
    }

    /// <summary>
    /// Steps line by line and then restores the column, clamped to the target line's length. Moving
    /// from column 5 onto a 2-char line lands at column 2. At the first or last line the loop
    /// stops, and the caret keeps its column on that line.
    /// </summary>
    private void MoveCaretLines(int delta) {
        (int lineStart, _) = CurrentLineRangeWithNewline(_editor.CaretIndex);
        int col = _editor.CaretIndex - lineStart;

        int pos = _editor.CaretIndex;
        if (delta > 0) {
            for (int i = 0; i < delta; i++) {
                (_, int nextEnd) = CurrentLineRangeWithNewline(pos);
                if (nextEnd >= _editor.Text.Length) {
                    pos = _editor.Text.Length;
                    break;
                }
                pos = nextEnd;
            }
        }
        else {
            for (int i = 0; i < -delta; i++) {
                (int prevStart, _) = CurrentLineRangeWithNewline(pos);
                if (prevStart == 0) {
                    pos = 0;
                    break;
                }
                // prevStart - 1 is the previous line's newline, which lies inside the previous
                // line's range.
                pos = prevStart - 1;
            }
        }

        (int start, int endIncl) = CurrentLineRangeWithNewline(pos);
        int contentLen = LineLengthNoNewline(start, endIncl);
        _editor.CaretIndex = start + Math.Min(col, contentLen);
    }

    private void MoveToStartOfLine() => _editor.CaretIndex = LineStartLocation(_editor.CaretIndex);
    private void MoveToEndOfLine() => _editor.CaretIndex = LineEndLocation(_editor.CaretIndex);
    private void MoveToStartOfDocument() => _editor.CaretIndex = 0;
    private void MoveToEndOfDocument() => _editor.CaretIndex = _editor.Text.Length;

    private void MoveWordForward(int n) {
        int pos = _editor.CaretIndex;
        for (int i = 0; i < n; i++) pos = WordForwardLocation(pos);
        _editor.CaretIndex = pos;
    }

    private void MoveWordBackward(int n) {
        int pos = _editor.CaretIndex;
        for (int i = 0; i < n; i++) pos = WordBackwardLocation(pos);
        _editor.CaretIndex = pos;
    }

    private void MoveWordEndForward(int n) {
        int pos = _editor.CaretIndex;
        for (int i = 0; i < n; i++) pos = WordEndForwardLocation(pos);
        _editor.CaretIndex = pos;
    }

    /// <summary>
    /// Skips the rest of the current word and then any non-word chars, so punctuation counts as a
    /// separator. Returns Text.Length if no word follows.
    /// </summary>
    private int WordForwardLocation(int start) {
        string text = _editor.Text;
        int n = text.Length;
        int i = start;
        while (i < n && IsWordChar(text[i])) i++;
        while (i < n && !IsWordChar(text[i])) i++;
        return i;
    }

    /// <summary>
    /// Steps back over separators and then over a word, ending on that word's first char. In "foo
    /// bar" from 4 the result is 0.
    /// </summary>
    private int WordBackwardLocation(int start) {
        string text = _editor.Text;
        int i = start - 1;
        while (i >= 0 && !IsWordChar(text[i])) i--;
        while (i >= 0 && IsWordChar(text[i])) i--;
        return Math.Max(0, i + 1);
    }

    /// <summary>
    /// Starts one char ahead and returns the offset just past the next word's last char. In "foo
    /// bar" from 0 the result is 3.
    /// </summary>
    private int WordEndForwardLocation(int start) {
        string text = _editor.Text;
        int n = text.Length;
        int i = start + 1;
        while (i < n && !IsWordChar(text[i])) i++;
        while (i < n && IsWordChar(text[i])) i++;
        return Math.Min(n, i);
    }

    private int LineStartLocation(int pos) => CurrentLineRangeWithNewline(pos).start;

    private int LineEndLocation(int pos) {
        (int start, int endIncl) = CurrentLineRangeWithNewline(pos);
        // Line end excludes the newline, so $ lands just before "\n" or "\r\n".
        return start + LineLengthNoNewline(start, endIncl);
    }

    private int LineLengthNoNewline(int start, int endIncl) {
        string text = _editor.Text;
        int end = endIncl;
        // Strips a trailing "\n" and then a "\r", so both LF and CRLF endings are measured by
        // content only.
        if (end > start && end <= text.Length && text[end - 1] == '\n') end--;
        if (end > start && end <= text.Length && text[end - 1] == '\r') end--; // CRLF
        return end - start;
    }

    /// <summary>
    /// Returns the line holding pos, with end one past its '\n' when there is one. For "ab\ncd",
    /// pos 4 gives (3,5) and pos 2 gives (0,3). Out-of-range positions are clamped first.
    /// </summary>
    private (int start, int endIncl) CurrentLineRangeWithNewline(int pos) {
        string text = _editor.Text;
        pos = Math.Max(0, Math.Min(pos, text.Length));
        int start = pos;
        while (start > 0 && text[start - 1] != '\n') start--;
        int end = pos;
        while (end < text.Length && text[end] != '\n') end++;
        if (end < text.Length) end++; // include the newline
        return (start, end);
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Searches forward from the char after the caret and does not stop at the end of the line. f
    /// lands on the match and t lands one char before it.
    /// </summary>
    private void ApplyCharMotion(char kind, char target) {
        string text = _editor.Text;
        int pos = _editor.CaretIndex;
        for (int i = pos + 1; i < text.Length; i++) {
            if (text[i] != target) continue;
            // For t, Math.Max stops the caret from moving back when the match is right next to it:
            // "abc" at 0 with tb stays at 0.
            _editor.CaretIndex = kind == 't' ? Math.Max(_editor.CaretIndex, i - 1) : i;
            return;
        }

        global::Gdk.Display.GetDefault()?.Beep(); // char not found after the caret
    }

    private int _visualAnchor;

    /// <summary>
    /// Select always stores the smaller offset as SelectionStart, so the direction is worked out by
    /// comparing with the anchor. Anchor 5 with selection 2..5 gives a caret of 2.
    /// </summary>
    private int VisualCaret() {
        int anchor = _editor.SelectionStart;
        int end = _editor.SelectionEnd;
        // The caret is whichever end of the selection is not the visual anchor.
        return end != _visualAnchor ? end : anchor;
    }

    private void RebuildVisualSelection(int caret) {
        // Orders the anchor and the caret so that Select gets an ascending range, clamped to the
        // text.
        int start = Math.Max(0, Math.Min(_visualAnchor, caret));
        int end = Math.Min(_editor.Text.Length, Math.Max(_visualAnchor, caret));
        _editor.Select(start, end);
    }

    private void ExtendSelection(int delta) {
        int newPos = Math.Max(0, Math.Min(_editor.Text.Length, VisualCaret() + delta));
        RebuildVisualSelection(newPos);
    }

    /// <summary>
    /// Moves the free end one line while keeping its column. Unlike j and k in Normal mode, at the
    /// first or last line it snaps to offset 0 or to the end of the text.
    /// </summary>
    private void ExtendSelectionByLine(int delta) {
        int pos = VisualCaret();
        (int lineStart, _) = CurrentLineRangeWithNewline(pos);
        int col = pos - lineStart;
        int candidate = pos;
        if (delta > 0) {
            (_, int lineEnd) = CurrentLineRangeWithNewline(candidate);
            if (lineEnd >= _editor.Text.Length) {
                RebuildVisualSelection(_editor.Text.Length);
                return;
            }
            candidate = lineEnd;
        }
        else {
            (int prevStart, _) = CurrentLineRangeWithNewline(candidate);
            if (prevStart == 0) {
                RebuildVisualSelection(0);
                return;
            }
            candidate = prevStart - 1;
        }

        (int s, int e) = CurrentLineRangeWithNewline(candidate);
        RebuildVisualSelection(s + Math.Min(col, LineLengthNoNewline(s, e)));
    }

    private void ExtendSelectionToWordForward() =>
        RebuildVisualSelection(WordForwardLocation(VisualCaret()));

    private void ExtendSelectionToWordBackward() =>
        RebuildVisualSelection(WordBackwardLocation(VisualCaret()));

    private void ExtendSelectionToEndOfLine() => RebuildVisualSelection(LineEndLocation(VisualCaret()));
    private void ExtendSelectionToStartOfLine() => RebuildVisualSelection(LineStartLocation(VisualCaret()));

    private void DeleteSelection() {
        int start = _editor.SelectionStart;
        int len = _editor.SelectionEnd - start;
        if (len <= 0) return;
        ReplaceRange(start, len, "");
        _editor.CaretIndex = Math.Min(start, _editor.Text.Length);
    }

    /// <summary>
    /// The count is capped at the chars left on the line, so x never joins lines.
    /// </summary>
    private void DeleteCharForward(int n) {
        int pos = _editor.CaretIndex;
        int end = LineEndLocation(pos);
        // At the end of the line there is no char to delete and nothing is recorded for repeat.
        if (pos >= end) return;
        // The count is capped at the chars remaining on the line: 5x with 2 chars left deletes 2.
        int count = Math.Min(n, end - pos);
        // x puts the deleted chars in the register, so xp swaps two characters.
        _yankRegister = _editor.Text.Substring(pos, count);
        _yankIsLinewise = false;
        ReplaceRange(pos, count, "");
        _editor.CaretIndex = Math.Min(pos, _editor.Text.Length);
        _lastAction = () => DeleteCharForward(n);
    }

    /// <summary>
    /// X deletes to the left without changing the yank register.
    /// </summary>
    private void DeleteCharBackward(int n) {
        int pos = _editor.CaretIndex;
        int start = LineStartLocation(pos);
        if (pos <= start) return;
        // X deletes at most as many chars as lie before the caret on its line.
        int count = Math.Min(n, pos - start);
        ReplaceRange(pos - count, count, "");
        _editor.CaretIndex = pos - count;
        _lastAction = () => DeleteCharBackward(n);
    }

    private void DeleteToEndOfLine() {
        int pos = _editor.CaretIndex;
        int end = LineEndLocation(pos);
        if (end <= pos) return; // nothing to delete (already at end of line)
        _yankRegister = _editor.Text[pos..end];
        _yankIsLinewise = false;
        ReplaceRange(pos, end - pos, "");
        _editor.CaretIndex = Math.Min(pos, _editor.Text.Length);
        // C also records this, so '.' after C deletes to the line end without entering Insert.
        _lastAction = DeleteToEndOfLine;
    }

    /// <summary>
    /// Only fills the register as linewise; it does not change the text or the repeat action.
    /// </summary>
    private void YankLine() {
        (int s, int e) = CurrentLineRangeWithNewline(_editor.CaretIndex);
        _yankRegister = _editor.Text[s..e];
        _yankIsLinewise = true;
    }

    private void OpenLineBelow() {
        int end = LineEndLocation(_editor.CaretIndex);
        // The newline goes at the content end, before any existing line break, and the caret sits
        // on the new empty line.
        ReplaceRange(end, 0, "\n");
        _editor.CaretIndex = Math.Min(end + 1, _editor.Text.Length);
    }

    private void OpenLineAbove() {
        int start = LineStartLocation(_editor.CaretIndex);
        // Inserting "\n" at the line start pushes the line down; the caret stays at start, on the
        // new empty line.
        ReplaceRange(start, 0, "\n");
        _editor.CaretIndex = start;
    }

    private void PasteFromYank(bool after) {
        // An empty register makes p and P do nothing.
        if (string.IsNullOrEmpty(_yankRegister)) return;
        if (_yankIsLinewise) {
            (int start, int endIncl) = CurrentLineRangeWithNewline(_editor.CaretIndex);
            // A linewise register that lacks a trailing newline, such as a last line without one,
            // gets one so it pastes as a whole line.
            string text = _yankRegister.EndsWith("\n") ? _yankRegister : _yankRegister + "\n";
            // 'p' inserts after the current line's newline; 'P' inserts at the current line's
            // start. On a last line without a newline, 'p' puts one before the text instead.
            int insertionPoint = after ? endIncl : start;
            // For "x\nab" with the caret in "ab" and register "cd\n", endIncl is 4 and text[3] is
            // 'b'. So "\ncd" goes at 4 and the caret moves to 5, the start of the pasted line.
            bool newLine = after && (endIncl == start || _editor.Text[endIncl - 1] != '\n');
            ReplaceRange(insertionPoint, 0, newLine ? "\n" + text[..^1] : text);
            _editor.CaretIndex = Math.Min(insertionPoint + (newLine ? 1 : 0), _editor.Text.Length);
        }
        else {
            // A characterwise p inserts after the char under the caret; the caret ends just past
            // the pasted text.
            int target = after ? Math.Min(_editor.Text.Length, _editor.CaretIndex + 1) : _editor.CaretIndex;
            ReplaceRange(target, 0, _yankRegister);
            _editor.CaretIndex = Math.Min(target + _yankRegister.Length, _editor.Text.Length);
        }
    }

    private void ReplaceRange(int start, int length, string replacement) {
        // Select() then SelectedText = replacement replaces text while keeping undo history
        // (vs. Text = x which drops it). length == 0 with replacement != "" is pure insertion.
        start = Math.Max(0, Math.Min(start, _editor.Text.Length));
        // Offsets are clamped so callers can pass ranges that run past the end of the text.
        length = Math.Max(0, Math.Min(length, _editor.Text.Length - start));
        _editor.ReplaceRange(start, length, replacement);
        // Leaves an empty selection just after the inserted text; callers that want a different
        // caret set it afterwards.
        _editor.Select(start + replacement.Length, start + replacement.Length);
    }

    private void SetMode(VimMode mode) {
        // Skips StatusChanged when the mode does not change.
        if (_mode == mode) return;
        _mode = mode;
        StatusChanged?.Invoke();
    }

    private void ResetPending() {
        _pendingOperator = null;
        _pendingCount = "";
        _awaitingG = false;
        _pendingCharMotion = null;
    }

    private void ExitToNormal() {
        ResetPending();
        _commandBuffer = "";
        // A visual selection collapses to its start so that leaving Visual mode does not leave
        // text selected.
        if (_editor.SelectionEnd > _editor.SelectionStart) _editor.Select(_editor.SelectionStart, _editor.SelectionStart);
        SetMode(VimMode.Normal);
    }
}
