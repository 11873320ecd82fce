using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TalviDex;
using Markdly.Services;

using global::Gtk;

namespace Markdly.Views;

/// <summary>
/// The find / replace bar above the source editor. It reads and writes the document only through
/// the window's <see cref="GetText"/>, <see cref="SetText"/> and <see cref="SelectRange"/>
/// hooks; matching is <see cref="FindEngine"/>'s.
/// </summary>
public sealed class FindReplaceBar : Box
{
    /// <summary>
    /// GDK keyvals, compared directly with the pressed key.
    /// </summary>
    private const uint KeyEscape = 0xff1b;
    private const uint KeyReturn = 0xff0d;
    private const uint KeyKpEnter = 0xff8d;

    private readonly SearchEntry _findBox;
    private readonly Entry _replaceBox;
    private readonly Box _replaceRow;
    private readonly Label _matchCount;
    private readonly CheckButton _matchCase;
    private readonly CheckButton _useRegex;
    private List<FindEngine.Match> _matches = new();
    private int _currentIndex = -1;
    /// <summary>
    /// While true, RunSearch returns at once, so a search set off by our own SetText does not move
    /// the current match mid-replace.
    /// </summary>
    private bool _suppressSearch;

    public Func<string> GetText { get; set; } = () => string.Empty;
    public Action<string> SetText { get; set; } = _ => { };
    public Action<int, int> SelectRange { get; set; } = (_, _) => { };

    public event EventHandler? CloseRequested;

    public FindReplaceBar() : base(GtkUi.NoArgs)
    {
        SetOrientation(Orientation.Vertical);
        SetSpacing(4);
        AddCssClass("find-bar");
        SetVisible(false);

        var findRow = GtkUi.Box(Orientation.Horizontal, 6);
        _findBox = SearchEntry.New();
        _findBox.Hexpand = true;
        _findBox.PlaceholderText = "Find";
        _findBox.OnSearchChanged += (_, _) => RunSearch(moveToFirst: true);
        findRow.Append(_findBox);
        _matchCount = new Label();
        _matchCount.AddCssClass("muted");
        findRow.Append(_matchCount);
        _matchCase = CheckButton.NewWithLabel("Aa");
        _matchCase.TooltipText = "Match case";
        _matchCase.OnToggled += (_, _) => RunSearch(moveToFirst: true);
        findRow.Append(_matchCase);
        _useRegex = CheckButton.NewWithLabel(".*");
        _useRegex.TooltipText = "Regular expression";
        _useRegex.OnToggled += (_, _) => RunSearch(moveToFirst: true);
        findRow.Append(_useRegex);
        findRow.Append(FlatButton("↑", "Previous match (Shift+Enter)", () => Move(-1)));
        findRow.Append(FlatButton("↓", "Next match (Enter)", () => Move(1)));
        findRow.Append(FlatButton("✕", "Close (Esc)", Hide));
        Append(findRow);

        _replaceRow = GtkUi.Box(Orientation.Horizontal, 6);
        _replaceBox = new Entry { Hexpand = true };
        _replaceBox.SetPlaceholderText("Replace");
        _replaceBox.OnActivate += (_, _) => ReplaceCurrent();
        _replaceRow.Append(_replaceBox);
        _replaceRow.Append(FlatButton("Replace", "Replace this match", ReplaceCurrent));
        _replaceRow.Append(FlatButton("Replace All", "Replace every match", ReplaceAllMatches));
        Append(_replaceRow);

        var keys = EventControllerKey.New();
        // Capture phase, so Escape and Enter are seen before the entries handle them.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, a) =>
        {
            if (a.Keyval == KeyEscape) { Hide(); return true; }
            // Shift+Enter goes back from anywhere in the bar. Plain Enter moves forward only from
            // the find box, so Enter in the replace box reaches its OnActivate and replaces.
            if ((a.Keyval == KeyReturn || a.Keyval == KeyKpEnter) && a.State.HasFlag(global::Gdk.ModifierType.ShiftMask)) { Move(-1); return true; }
            if ((a.Keyval == KeyReturn || a.Keyval == KeyKpEnter) && _findBox.HasFocus) { Move(1); return true; }
            return false;
        };
        AddController(keys);
    }

    public bool IsOpen => GetVisible();

    /// <summary>Opens the bar (with the replace row when asked), prefilled with the selected text.</summary>
    public void Show(bool replace, string? selected)
    {
        _replaceRow.SetVisible(replace);
        SetVisible(true);
        // An empty selection keeps the previous query.
        if (!string.IsNullOrEmpty(selected)) _findBox.SetText(selected);
        _findBox.GrabFocus();
        RunSearch(moveToFirst: true);
    }

    /// <summary>
    /// Hides Widget.Hide. A call through a base reference reaches Widget.Hide and does not raise
    /// CloseRequested.
    /// </summary>
    public new void Hide()
    {
        SetVisible(false);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The document changed under the bar (a tab switch): matches are looked up again.</summary>
    public void ResetMatches()
    {
        _matches.Clear();
        _currentIndex = -1;
        if (IsOpen) RunSearch(moveToFirst: false);
        else _matchCount.SetText("");
    }

    private void RunSearch(bool moveToFirst)
    {
        if (_suppressSearch) return;
        string query = _findBox.GetText();
        string text = GetText();
        _matches = FindEngine.FindAll(text, query, _matchCase.GetActive(), _useRegex.GetActive());
        // IsValidRegex compiles without options, so this only flags syntax. FindAll still runs and
        // its result is used.
        bool badPattern = _useRegex.GetActive() && !string.IsNullOrEmpty(query) && !IsValidRegex(query);
        if (badPattern) _findBox.AddCssClass("error"); else _findBox.RemoveCssClass("error");
        if (_matches.Count == 0)
        {
            _currentIndex = -1;
            UpdateMatchCount();
            return;
        }
        // Without moveToFirst the position is kept, clamped if the list shrank: index 5 with 3
        // matches becomes 2.
        _currentIndex = moveToFirst ? 0 : Math.Clamp(_currentIndex, 0, _matches.Count - 1);
        SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void Move(int delta)
    {
        if (_matches.Count == 0)
        {
            RunSearch(moveToFirst: true);
            if (_matches.Count == 0) return;
        }
        // Wraps both ways: with 4 matches, index 0 and delta -1 gives (0 - 1 + 4) % 4 = 3.
        _currentIndex = (_currentIndex + delta + _matches.Count) % _matches.Count;
        SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void SelectCurrentMatch()
    {
        if (_currentIndex < 0 || _currentIndex >= _matches.Count) return;
        var m = _matches[_currentIndex];
        SelectRange(m.Start, m.Length);
    }

    private void UpdateMatchCount() =>
        _matchCount.SetText(_matches.Count == 0
            ? (string.IsNullOrEmpty(_findBox.GetText()) ? "" : "No results")
            : $"{_currentIndex + 1} of {_matches.Count}");

    private void ReplaceCurrent()
    {
        // With no current match, Replace only searches, so the first press selects a match and the
        // next one replaces it.
        if (_currentIndex < 0 || _currentIndex >= _matches.Count) { RunSearch(moveToFirst: true); return; }
        var m = _matches[_currentIndex];
        string text = GetText();
        // A match that runs past the end of the text, left from before an edit, is not replaced.
        if (m.Start + m.Length > text.Length) return;
        string replacement = BuildReplacement(text, m);
        _suppressSearch = true;
        SetText(text.Remove(m.Start, m.Length).Insert(m.Start, replacement));
        _suppressSearch = false;
        // Continues after the inserted text: replacing 2 chars at 10 with "xyz" resumes at 13.
        // With no match after that, it wraps to the first.
        int next = m.Start + replacement.Length;
        RunSearch(moveToFirst: false);
        if (_matches.Count == 0) return;
        int idx = _matches.FindIndex(x => x.Start >= next);
        _currentIndex = idx >= 0 ? idx : 0;
        SelectCurrentMatch();
        UpdateMatchCount();
    }

    private void ReplaceAllMatches()
    {
        var (text, count) = FindEngine.ReplaceAll(GetText(), _findBox.GetText(), _replaceBox.GetText(), _matchCase.GetActive(), _useRegex.GetActive());
        if (count == 0) return;
        _suppressSearch = true;
        SetText(text);
        _suppressSearch = false;
        _matches.Clear();
        _currentIndex = -1;
        // Matches are cleared, so the next Move searches again. The count text stays until then.
        _matchCount.SetText($"Replaced {count}");
    }

    /// <summary>With a regular expression, the replacement may use groups of the matched text;
    /// the pattern is matched at the hit's place in the whole text, so lookarounds see their context.</summary>
    private string BuildReplacement(string text, FindEngine.Match m)
    {
        string replaceWith = _replaceBox.GetText();
        if (!_useRegex.GetActive()) return replaceWith;
        try
        {
            // Multiline makes ^ and $ match at line ends. Case follows the checkbox.
            var options = RegexOptions.Multiline | (_matchCase.GetActive() ? RegexOptions.None : RegexOptions.IgnoreCase);
            var regex = new Regex(_findBox.GetText(), options);
            var match = regex.Match(text, m.Start);
            // If the pattern lands on the same span at the hit, groups come from that whole-text
            // match. Otherwise only the matched substring is replaced, without its context.
            return match.Success && match.Index == m.Start && match.Length == m.Length
                ? match.Result(replaceWith)
                : regex.Replace(text.Substring(m.Start, m.Length), replaceWith, 1);
        }
        catch (ArgumentException)
        {
            // An invalid pattern inserts the replacement text literally.
            return replaceWith;
        }
    }

    private static bool IsValidRegex(string pattern)
    {
        try { _ = new Regex(pattern); return true; }
        catch (ArgumentException) { return false; }
    }

    private static Button FlatButton(string label, string tooltip, Action onClick)
    {
        var b = Button.NewWithLabel(label);
        b.AddCssClass("flat");
        b.TooltipText = tooltip;
        b.OnClicked += (_, _) => onClick();
        return b;
    }
}
