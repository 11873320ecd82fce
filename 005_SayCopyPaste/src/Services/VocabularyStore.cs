using System.Text.Json;
using System.Text.RegularExpressions;

namespace SayCopyPaste.Services;

/// <summary>
/// The user's "misheard → correct" list (vocabulary.json beside the settings). Corrections are
/// applied to every transcription: each misheard phrase, matched whole-word and case-insensitively,
/// is replaced with its correct spelling.
/// </summary>
public sealed class VocabularyStore
{
    private static VocabularyStore? _instance;
    public static VocabularyStore Instance => _instance ??= new();

    public sealed record Entry(string Misheard, string Correct);

    private readonly object _sync = new();
    private List<Entry> _entries = [];
    public event Action? Changed;

    private static string FilePath => Path.Combine(Constants.ConfigDir, "vocabulary.json");

    private VocabularyStore()
    {
        try
        {
            // A missing file leaves the list empty; an unreadable one is logged and also leaves it
            // empty.
            if (File.Exists(FilePath))
                _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "persist", "vocabulary_load_failed", ex); }
    }

    /// <summary>
    /// Returns a copy, so callers iterate without holding the lock while Add or Remove run.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get { lock (_sync) return _entries.ToList(); } }

    /// <summary>A duplicate (same misheard and correct, ignoring case) replaces the older entry.</summary>
    public void Add(string misheard, string correct)
    {
        // Null becomes empty. An entry without a correct spelling is dropped; one without a
        // misheard phrase is kept, but Apply skips it.
        var entry = new Entry((misheard ?? "").Trim(), (correct ?? "").Trim());
        if (entry.Correct.Length == 0) return;
        lock (_sync)
        {
            // Removing the duplicate first moves the newer entry to the end of the list.
            _entries.RemoveAll(e => string.Equals(e.Misheard, entry.Misheard, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(e.Correct, entry.Correct, StringComparison.OrdinalIgnoreCase));
            _entries.Add(entry);
        }
        // Saved outside the lock, from a fresh copy of the entries.
        Save();
        Analytics.Track(Analytics.Event.VocabularyAdded);
        Changed?.Invoke();
    }

    public void Remove(Entry entry)
    {
        bool removed;
        // Record equality: only an entry with exactly the same strings, case included, is removed.
        lock (_sync) removed = _entries.Remove(entry);
        if (!removed) return;
        Save();
        Analytics.Track(Analytics.Event.VocabularyRemoved);
        Changed?.Invoke();
    }

    public string Apply(string text)
    {
        foreach (var e in Entries)
        {
            // An empty pattern would match at every position.
            if (e.Misheard.Length == 0) continue;
            // The lookarounds keep the match whole-word even when the phrase starts or ends in
            // punctuation, and "$" is doubled so the correction is inserted literally. Entries
            // apply in list order, each to the previous result: with "get hub" → "GitHub", "Get
            // hub's" becomes "GitHub's" but "gethub" is untouched.
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(e.Misheard)}(?!\w)", e.Correct.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
        return text;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Entries));
        }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "persist", "vocabulary_save_failed", ex); }
    }
}
