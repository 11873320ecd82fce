namespace Markdly.Services;

/// The lines of a text split on `\n`, each without its terminator
/// (the `\r` of CRLF text is dropped).
public sealed class StringLines : IMarkdownLines
{
    private readonly string[] _lines;

    public StringLines(string text)
    {
        // Null text yields one empty line; text ending in a newline yields a final empty line.
        _lines = (text ?? "").Split('\n');
        for (int i = 0; i < _lines.Length; i++)
        {
            // Only one trailing carriage return is removed, so "a\r\r" keeps "a\r".
            if (_lines[i].EndsWith('\r'))
            {
                _lines[i] = _lines[i][..^1];
            }
        }
    }

    public int Count => _lines.Length;

    public string this[int index] => _lines[index];
}
