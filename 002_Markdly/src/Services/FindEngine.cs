using System.Text;
using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>Finds and replaces a query across plain text: a literal search, optionally
/// case-sensitive, or a regular expression. Pure and GTK-free.</summary>
public static class FindEngine
{
    /// <summary>One match found in text: where it starts and how long it is.</summary>
    public readonly struct Match
    {
        public Match(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
    }

    /// <summary>Every match of <paramref name="query"/> in <paramref name="text"/>, in order.
    /// An empty query, or a regex that does not compile, matches nothing.</summary>
    public static List<Match> FindAll(string text, string query, bool matchCase, bool regex)
    {
        var results = new List<Match>();
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query))
        {
            return results;
        }

        if (regex)
        {
            Regex re;
            try
            {
                RegexOptions options = RegexOptions.Multiline
                    | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
                re = new Regex(query, options);
            }
            catch (ArgumentException)
            {
                return results; // An invalid pattern finds nothing rather than throwing.
            }
            int position = 0;
            while (position <= text.Length)
            {
                System.Text.RegularExpressions.Match m = re.Match(text, position);
                if (!m.Success)
                {
                    break;
                }
                if (m.Length == 0) // Guard an empty match, which would never advance.
                {
                    position = m.Index + 1;
                    continue;
                }
                results.Add(new Match(m.Index, m.Length));
                position = m.Index + m.Length;
            }
            return results;
        }

        StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int from = 0;
        while (true)
        {
            int index = text.IndexOf(query, from, comparison);
            if (index < 0)
            {
                break;
            }
            results.Add(new Match(index, query.Length));
            from = index + query.Length;
        }
        return results;
    }

    /// <summary>Replaces every match of <paramref name="query"/> with <paramref name="replacement"/>
    /// and returns the new text and how many were replaced. With regex off the replacement is
    /// inserted literally, never interpreted as a pattern.</summary>
    public static (string Text, int Count) ReplaceAll(string text, string query, string replacement, bool matchCase, bool regex)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query))
        {
            return (text, 0);
        }

        if (regex)
        {
            try
            {
                RegexOptions options = RegexOptions.Multiline
                    | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
                var re = new Regex(query, options);
                int count = re.Matches(text).Count;
                if (count == 0)
                {
                    return (text, 0);
                }
                return (re.Replace(text, replacement ?? string.Empty), count);
            }
            catch (ArgumentException)
            {
                return (text, 0);
            }
        }

        List<Match> matches = FindAll(text, query, matchCase, regex: false);
        if (matches.Count == 0)
        {
            return (text, 0);
        }
        var builder = new StringBuilder(text.Length);
        int last = 0;
        string replace = replacement ?? string.Empty;
        foreach (Match match in matches)
        {
            builder.Append(text, last, match.Start - last);
            builder.Append(replace);
            last = match.Start + match.Length;
        }
        builder.Append(text, last, text.Length - last);
        return (builder.ToString(), matches.Count);
    }
}
