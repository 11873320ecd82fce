namespace Markdly.Services;

/// <summary>
/// Gate for file activations that arrive before the editor is ready.
/// Success-only consumption: a failed open goes back via PutBack so no file
/// is ever silently dropped.
/// </summary>
public sealed class PendingOpens
{
    /// <summary>
    /// Oldest first: TryTake takes from the front and PutBack reinserts there, so a failed open is
    /// retried before anything queued after it.
    /// </summary>
    private readonly List<string> _items = new();
    public int Count => _items.Count;

    public void Add(IEnumerable<string> args)
    {
        if (args == null) return;
        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Ordinal and exact: a path repeated in later activations is queued once, but
            // differently cased or differently written paths both stay.
            if (_items.Contains(raw, StringComparer.Ordinal)) continue;
            _items.Add(raw);
        }
    }

    public bool TryTake(out string arg)
    {
        // On an empty queue arg is the empty string, never null, so callers must check the return
        // value rather than arg.
        if (_items.Count == 0) { arg = string.Empty; return false; }
        arg = _items[0];
        _items.RemoveAt(0);
        return true;
    }

    public void PutBack(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg)) return;
        // A put-back item already queued is not moved to the front; its existing position stands.
        if (_items.Contains(arg, StringComparer.Ordinal)) return;
        _items.Insert(0, arg);
    }

    /// <summary>The open gate: opens hand off only from the clear,
    /// ready editor.</summary>
    public static bool CanOpenNow(
        bool editorReady, bool editorShowing, bool hardBlocked, bool guidedRunActive)
        => editorReady && editorShowing && !hardBlocked && !guidedRunActive;

    /// <summary>
    /// Launch argv → candidate paths; option flags starting with "-" are
    /// skipped. file:// URIs normalize to plain paths; relative paths resolve
    /// against the given working directory.
    /// Input order preserved, exact duplicates dropped.
    /// </summary>
    public static IReadOnlyList<string> FromLaunchArguments(
        IEnumerable<string> args, string currentDirectory)
    {
        var result = new List<string>();
        foreach (var raw in args)
        {
            var arg = raw?.Trim();
            if (string.IsNullOrEmpty(arg)) continue;
            // Any argument starting with "-" is treated as an option, so a relative file literally
            // named like "-x.md" is never opened.
            if (arg.StartsWith("-", StringComparison.Ordinal)) continue;

            string path;
            if (arg.Contains("://", StringComparison.Ordinal))
            {
                // Only file URIs become local paths; other schemes, or text that fails to parse,
                // pass through unchanged and dedupe as raw strings.
                path = Uri.TryCreate(arg, UriKind.Absolute, out var u) && u.IsFile
                    ? u.LocalPath
                    : arg;
            }
            else
            {
                // GetFullPath can throw on invalid characters; the raw argument is kept so the
                // opener reports the failure instead of it vanishing.
                try { path = Path.GetFullPath(arg, currentDirectory); }
                catch (Exception) { path = arg; }
            }
            if (result.Contains(path, StringComparer.Ordinal)) continue;

            result.Add(path);
        }
        return result;
    }
}
