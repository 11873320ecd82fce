using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Markdly.Controls;

namespace Markdly.Views;

// Find / Find+Replace strip for the markdown source editor.
// It searches the editor's text, scrolls its current match into view, and
// performs replacements by editing the editor's text.
// Opened with replaceMode = false for Find, true for Replace (shows the replace row).
public partial class FindReplaceBar : UserControl
{
    private MarkdownSourceEditor? _editor;
    private bool _matchCase;
    private bool _useRegex;
    // Set while ReplaceCurrent / ReplaceAllMatches edit the editor's text, so the text-changed
    // event doesn't re-run RunSearch partway through the sequence and reset _currentIndex
    // (which kills ReplaceAllMatches' "Replaced N" count).
    private bool _suppressSearch;
    // Set while ResetMatches re-runs the search, so the editor's selection is left where the user has it.
    private bool _keepSelection;
    // Start of the hit that BuildReplacement is expanding, within the editor's current text.
    private int _replaceStart;
    /// <summary>
    /// Hits are kept in ascending start order, which the caret lookups via FindIndex rely on.
    /// </summary>
    private readonly List<(int Start, int Length)> _matches = new();
    /// <summary>
    /// A value of -1 means no current match, and it is the only valid value while _matches is
    /// empty.
    /// </summary>
    private int _currentIndex = -1;

    public event EventHandler? CloseRequested;

    public FindReplaceBar()
    {
        InitializeComponent();
    }

    public void AttachEditor(MarkdownSourceEditor editor)
    {
        _editor = editor;
    }

    // Open the bar. replaceMode=true shows the replace row.
    public void Open(bool replaceMode)
    {
        ReplaceRow.Visibility = replaceMode ? Visibility.Visible : Visibility.Collapsed;
        Visibility = Visibility.Visible;

        // Pre-fill the find box with the editor's current selection (if any).
        if (_editor != null && _editor.SelectionLength > 0)
            FindBox.Text = _editor.SelectedText;

        FindBox.Focus();
        FindBox.SelectAll();
        RunSearch(moveToFirst: true);
    }

    public void Close()
    {
        Visibility = Visibility.Collapsed;
        CloseRequested?.Invoke(this, EventArgs.Empty);
        _editor?.Focus();
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    // Tells the bar the host editor's text changed outside the bar's own edits, so a
    // stale match count doesn't linger. Re-runs the search against the current text
    // (preserving the find field + options, the same way a manual find-box edit would)
    // when the bar is open; otherwise just clears the count to reflect the new text.
    public void ResetMatches()
    {
        _matches.Clear();
        _currentIndex = -1;

        // When the bar is closed, no search runs. The count is only blanked, so reopening searches
        // again.
        if (IsOpen)
        {
            _keepSelection = true;
            RunSearch(moveToFirst: false);
            _keepSelection = false;
        }
        else if (MatchCountText != null)
            MatchCountText.Text = "";
    }

    private void RunSearch(bool moveToFirst)
    {
        if (_editor == null)
            return;

        // ReplaceCurrent / ReplaceAllMatches edit the editor's text as a sequence; searching
        // after each one would rebuild _matches but reset _currentIndex, breaking the
        // sequence (ReplaceAllMatches' "Replaced N" count would always read 0/1).
        if (_suppressSearch)
            return;

        _matches.Clear();
        _currentIndex = -1;

        string query = FindBox.Text;
        string text = _editor.Text;

        // An empty query or empty text gives no matches and clears any invalid-pattern tint.
        if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(text))
        {
            UpdateMatchCount();
            SetFindFieldError(false);
            return;
        }

        try
        {
            if (_useRegex)
            {
                RegexOptions options = RegexOptions.Multiline;
                if (!_matchCase)
                    options |= RegexOptions.IgnoreCase;

                Regex regex = new(query, options);
                foreach (Match m in regex.Matches(text))
                {
                    // Zero-length matches (for example from "^" or "a*") are dropped, so every
                    // stored hit covers at least one character and can be selected and replaced.
                    if (m.Length > 0)
                        _matches.Add((m.Index, m.Length));
                }
            }
            else
            {
                StringComparison comparison = _matchCase
                    ? StringComparison.Ordinal
                    : StringComparison.OrdinalIgnoreCase;

                int start = 0;
                // The loop stops once fewer than query.Length characters remain, since no further
                // hit can fit.
                while (start <= text.Length - query.Length)
                {
                    int idx = text.IndexOf(query, start, comparison);
                    if (idx < 0)
                        break;
                    _matches.Add((idx, query.Length));
                    // Searching resumes after the whole hit, so plain matches never overlap. For
                    // example, "aa" in "aaaa" gives two hits, at 0 and 2, not three.
                    start = idx + query.Length;
                }
            }

            SetFindFieldError(false);
        }
        catch (ArgumentException)
        {
            // Invalid regex while typing — no matches.
            _matches.Clear();
            // The red tint stays until a later search either succeeds or has an empty query or
            // empty text.
            SetFindFieldError(true);
            UpdateMatchCount();
            return;
        }

        if (_matches.Count == 0)
        {
            UpdateMatchCount();
            return;
        }

        if (moveToFirst)
        {
            int caret = _editor.CaretIndex;
            // The current match is the first one starting at or after the caret. If there is none,
            // it wraps to the first match in the text.
            int idx = _matches.FindIndex(m => m.Start >= caret);
            _currentIndex = idx >= 0 ? idx : 0;
        }
        else
        {
            // _currentIndex was reset to -1 above, so this always lands on 0, the first match.
            _currentIndex = Math.Clamp(_currentIndex, 0, _matches.Count - 1);
        }

        if (!_keepSelection)
            SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void MoveToNext()
    {
        if (_matches.Count == 0)
        {
            // With no stored matches, a fresh search is tried first, so stepping still works after
            // the text or options change.
            RunSearch(moveToFirst: true);
            if (_matches.Count == 0)
                return;
        }

        // Wraps around: with 3 matches, stepping forward from index 2 goes back to 0.
        _currentIndex = (_currentIndex + 1) % _matches.Count;
        SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void MoveToPrev()
    {
        if (_matches.Count == 0)
        {
            RunSearch(moveToFirst: true);
            if (_matches.Count == 0)
                return;
        }

        // Adding Count keeps the left operand non-negative. For example, with 3 matches, stepping
        // back from index 0 gives 2 instead of -1.
        _currentIndex = (_currentIndex - 1 + _matches.Count) % _matches.Count;
        SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void SelectCurrentMatch()
    {
        if (_editor == null || _currentIndex < 0 || _currentIndex >= _matches.Count)
            return;

        var (start, length) = _matches[_currentIndex];
        // Guard against a stale match against an edited/rebound document — never Select
        // outside the current text.
        start = Math.Clamp(start, 0, _editor.Text.Length);
        length = Math.Clamp(length, 0, _editor.Text.Length - start);
        _editor.Select(start, length);

        // Scrolling is skipped when the line lookup returns a negative index. Otherwise the line
        // is capped at the last line.
        int line = _editor.GetLineIndexFromCharacterIndex(start);
        if (line >= 0)
        {
            int count = _editor.LineCount;
            if (count > 0)
                _editor.ScrollToLine(Math.Min(line, count - 1));
        }
    }

    private void UpdateMatchCount()
    {
        if (_matches.Count == 0)
        {
            MatchCountText.Text = string.IsNullOrEmpty(FindBox.Text) ? "" : "No results";
            return;
        }

        // The displayed position is 1-based, for example index 0 of 5 shows "1 of 5".
        MatchCountText.Text = $"{_currentIndex + 1} of {_matches.Count}";
    }

    private void SetFindFieldError(bool isError)
    {
        // Tint the find field's own text red while the regex is invalid.
        FindBox.SetResourceReference(Control.ForegroundProperty, isError ? "DangerBrush" : "TextBrush");
    }

    private void ReplaceCurrent()
    {
        if (_editor == null || _currentIndex < 0 || _currentIndex >= _matches.Count)
            return;

        var (start, length) = _matches[_currentIndex];
        // A match reaching past the current text end is skipped, because Substring would throw.
        if (start + length > _editor.Text.Length)
            return;

        string matchedText = _editor.Text.Substring(start, length);

        // A regex find box supports capture-group references ($1, $2) in the replacement,
        // applied to just this match.
        _replaceStart = start;
        string replacement = BuildReplacement(matchedText);

        // Edit the text, then re-search before moving the caret + selecting the next match —
        // otherwise the selection jumps to a match from before the edit.
        _suppressSearch = true;
        // ReplaceAllText runs while _suppressSearch is set, so its change notification cannot
        // rebuild _matches mid-sequence.
        string text = _editor.Text;
        _editor.ReplaceAllText(text.Remove(start, length).Insert(start, replacement));

        // Placing the caret after the inserted text makes the lookup below pick the first match
        // after this replacement.
        _editor.CaretIndex = start + replacement.Length;
        _suppressSearch = false;

        RunSearch(moveToFirst: false);

        if (_matches.Count > 0)
        {
            int caret = _editor.CaretIndex;
            int idx = _matches.FindIndex(m => m.Start >= caret);
            _currentIndex = idx >= 0 ? idx : 0;
            SelectCurrentMatch();
            UpdateMatchCount();
        }
    }

    private void ReplaceAllMatches()
    {
        if (_editor == null)
            return;

        RunSearch(moveToFirst: false);
        if (_matches.Count == 0)
            return;

        _suppressSearch = true;

        // Rebuild the whole text in one pass — avoids re-searching after every single
        // replacement. Iterate in reverse so earlier match offsets stay valid.
        string text = _editor.Text;
        // Going from last to first keeps every earlier offset valid, since each edit only shifts
        // text after it.
        for (int i = _matches.Count - 1; i >= 0; i--)
        {
            var (start, length) = _matches[i];
            // A hit that no longer fits the text is skipped here, but it still counts toward the
            // reported total.
            if (start + length > text.Length)
                continue;

            string matchedText = text.Substring(start, length);
            _replaceStart = start;
            string replacement = BuildReplacement(matchedText);
            text = text.Remove(start, length).Insert(start, replacement);
        }

        // The count is read before the list is cleared below. It is the number of hits found, not
        // the number of edits applied.
        int count = _matches.Count;
        _editor.ReplaceAllText(text);

        _suppressSearch = false;

        // The match list is cleared so "Replaced N" stays on screen until the next search replaces
        // it.
        _matches.Clear();
        _currentIndex = -1;
        MatchCountText.Text = $"Replaced {count}";
    }

    // For ReplaceCurrent / ReplaceAllMatches. In regex mode the replace box supports
    // capture-group references ($1, $2) and escapes ($&, $$ …), so route those through
    // Regex with Count = 1 (just this match).
    private string BuildReplacement(string matchedText)
    {
        // In plain mode the replace box text is inserted as is, with no expansion of $ references.
        string replaceWith = ReplaceBox.Text ?? "";
        if (!_useRegex)
            return replaceWith;
        try
        {
            RegexOptions options = _matchCase ? RegexOptions.Multiline : RegexOptions.Multiline | RegexOptions.IgnoreCase;
            Regex regex = new(FindBox.Text, options);
            // The pattern is re-applied at this hit's position in the full text, so lookarounds see
            // their context and $1, $& and similar references expand for just this one hit.
            Match match = _editor != null ? regex.Match(_editor.Text, _replaceStart) : Match.Empty;
            if (match.Success && match.Index == _replaceStart && match.Length == matchedText.Length)
                return match.Result(replaceWith);
            return regex.Replace(matchedText, replaceWith, 1);
        }
        catch (ArgumentException)
        {
            // Invalid regex while mid-edit — fall back to a literal replacement.
            return replaceWith;
        }
    }

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RunSearch(moveToFirst: true);
    }

    private void FindBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Shift+Enter steps backward and plain Enter steps forward. Handling the key keeps
                // the TextBox from processing Enter itself.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    MoveToPrev();
                else
                    MoveToNext();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void ReplaceBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                ReplaceCurrent();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        MoveToNext();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        MoveToPrev();
    }

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        ReplaceCurrent();
    }

    private void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        ReplaceAllMatches();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CaseToggle_Click(object sender, RoutedEventArgs e)
    {
        _matchCase = !_matchCase;
        SetToggleFill(CaseToggle, _matchCase);
        RunSearch(moveToFirst: true);
    }

    private void RegexToggle_Click(object sender, RoutedEventArgs e)
    {
        _useRegex = !_useRegex;
        SetToggleFill(RegexToggle, _useRegex);
        RunSearch(moveToFirst: true);
    }

    private static void SetToggleFill(Button button, bool on)
    {
        if (on)
            button.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
        else
            button.Background = System.Windows.Media.Brushes.Transparent;
    }
}
