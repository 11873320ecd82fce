/*
 * Keeps the snippet library in memory behind one lock and writes the whole list to a JSON file
 * after each change; user {{name}} variables live in a second JSON file beside it. The constructor
 * loads both, seeding and saving the starter snippets when the library file is missing, unreadable
 * or JSON null. Expand lets the snippet fill its built-in placeholders first, then substitutes the
 * user's variables while keeping the caret aligned. Write errors are logged, not thrown.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>Owns the text-snippet library. Persists the whole list to one JSON file
/// (<see cref="AppPaths.SnippetsFile"/>) on every mutation.</summary>
public sealed class SnippetService
{
    private readonly string _storePath = AppPaths.SnippetsFile;
    /// <summary>
    /// Guards both _snippets and _variables; every public member that reads or changes them takes
    /// it, and file writes happen while it is held.
    /// </summary>
    private readonly object _gate = new();
    private List<Snippet> _snippets = new();

    public SnippetService()
    {
        Load();
        LoadVariables();
    }

    /// <summary>
    /// Returns a copy of the list, but the Snippet objects are shared, so editing one changes the
    /// stored one without saving it.
    /// </summary>
    public IReadOnlyList<Snippet> GetAll()
    {
        lock (_gate) return _snippets.ToList();
    }

    public Snippet? Find(string trigger)
    {
        if (string.IsNullOrEmpty(trigger)) return null;
        // Ordinal, case-sensitive match; with duplicate triggers the first in list order wins.
        lock (_gate) return _snippets.FirstOrDefault(s => s.Trigger == trigger);
    }

    public void Add(Snippet snippet)
    {
        lock (_gate) { _snippets.Add(snippet); Save(); }
    }

    public void Update(Snippet snippet)
    {
        lock (_gate)
        {
            var index = _snippets.FindIndex(s => s.Id == snippet.Id);
            if (index < 0) return;
            _snippets[index] = snippet;
            Save();
        }
    }

    public void Remove(Guid id)
    {
        lock (_gate) { _snippets.RemoveAll(s => s.Id == id); Save(); }
    }

    /// <summary>Replaces the whole library with the starter snippets.</summary>
    public void ResetToDefaults()
    {
        lock (_gate) { _snippets = Starters(); Save(); }
    }

    /// <summary>Replaces the whole library with the editor's list.</summary>
    public void ReplaceAll(IEnumerable<Snippet> snippets)
    {
        // The input is copied, so later changes to the caller's collection are not seen.
        lock (_gate) { _snippets = snippets.ToList(); Save(); }
    }

    /// <summary>The user's own {{name}} variables, kept beside the library.</summary>
    public IReadOnlyDictionary<string, string> GetVariables()
    {
        lock (_gate) return new Dictionary<string, string>(_variables, StringComparer.Ordinal);
    }

    /// <summary>Replaces every variable; with a name given twice the last value wins.</summary>
    public void ReplaceVariables(IEnumerable<KeyValuePair<string, string>> variables)
    {
        lock (_gate)
        {
            _variables = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, value) in variables) _variables[name] = value;
            SaveVariables();
        }
    }

    /// <summary>
    /// The snippet's text with the built-in placeholders and the user's variables filled in, and
    /// where the caret goes ({{cursor}}, else the end).
    /// </summary>
    public (string Text, int CursorOffset) Expand(Snippet snippet, DateTime? now = null)
    {
        // Built-in placeholders and the first {{cursor}} are resolved first, so a user variable
        // named date, time or datetime never finds its token.
        var (text, caret) = snippet.Expand(now);
        foreach (var (name, value) in GetVariables())
        {
            var token = "{{" + name + "}}";
            // The next search starts just past the inserted value, so a value containing its own
            // token is not expanded again and the loop ends.
            for (int at = text.IndexOf(token, StringComparison.Ordinal); at >= 0; at = text.IndexOf(token, at + value.Length, StringComparison.Ordinal))
            {
                text = text.Remove(at, token.Length).Insert(at, value);
                // Only replacements before the caret move it. Example: caret 10, token {{me}} (6
                // chars) at 2 replaced by Ann (3 chars) gives caret 7.
                if (at < caret) caret += value.Length - token.Length;
            }
        }
        return (text, caret);
    }

    /// <summary>
    /// Swaps the library path's extension, e.g. snippets.json becomes snippets.variables.json.
    /// </summary>
    private string VariablesPath => Path.ChangeExtension(_storePath, ".variables.json");

    private Dictionary<string, string> _variables = new(StringComparer.Ordinal);

    private void LoadVariables()
    {
        try
        {
            // A missing file or JSON null keeps the empty dictionary; a read or parse error is
            // logged and keeps it too.
            if (File.Exists(VariablesPath)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(VariablesPath)) is { } loaded)
                _variables = new Dictionary<string, string>(loaded, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "SnippetService: snippet variables unreadable; starting without them.", ex);
        }
    }

    private void SaveVariables()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(VariablesPath)!);
            File.WriteAllText(VariablesPath, JsonSerializer.Serialize(_variables, JsonOptions));
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "SnippetService: snippet variables not persisted.", ex);
        }
    }

    // ---------- persistence ----------

    private void Load()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                var json = File.ReadAllText(_storePath);
                // A JSON null gives a null list and falls through to seeding, like a missing file.
                var loaded = JsonSerializer.Deserialize<List<Snippet>>(json, JsonOptions);
                if (loaded is not null) { _snippets = loaded; return; }
            }
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "SnippetService.Load failed; seeding defaults.", ex);
        }

        // Reached on a missing, null or unreadable file; saving here replaces whatever file was
        // there with the starters.
        _snippets = Starters();
        Save();
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_snippets, JsonOptions);
            File.WriteAllText(_storePath, json);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "SnippetService.Save failed; snippets not persisted.", ex);
        }
    }

    // ---------- starters ----------

    /// <summary>The out-of-box starter snippets, seeded on first launch and on Reset.</summary>
    public static List<Snippet> Starters() => new()
    {
        new Snippet { Name = "Today's date", Trigger = ";date", Body = "{{date}}" },
        new Snippet { Name = "Timestamp", Trigger = ";now", Body = "{{datetime}}" },
        new Snippet
        {
            Name = "Meeting notes",
            Trigger = ";meet",
            Body = "# Meeting — {{date}}\n\n**Attendees:** {{cursor}}\n\n## Agenda\n\n- \n\n## Notes\n\n## Action items\n\n- [ ] "
        },
        new Snippet
        {
            Name = "Blog post frontmatter",
            Trigger = ";post",
            Body = "---\ntitle: {{cursor}}\ndate: {{date}}\ndraft: true\ntags: []\n---\n\n\n"
        },
        new Snippet { Name = "Code block", Trigger = ";code", Body = "```\n{{cursor}}\n```" }
    };

    /// <summary>
    /// A null naming policy keeps the C# property names (Id, Name, Trigger, Body) as the JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        Converters = { new JsonStringEnumConverter() }
    };
}
