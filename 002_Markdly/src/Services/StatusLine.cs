namespace Markdly.Services;

/// <summary>A status bar text with a resting state and transient messages that expire.</summary>
public sealed class StatusLine
{
    /// <summary>The shortest time a transient message is shown.</summary>
    public static readonly TimeSpan MinimumLifetime = TimeSpan.FromSeconds(4);

    /// <summary>The longest time a transient message is shown.</summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromSeconds(10);

    /// <summary>
    /// At twelve characters a second, 48 characters reach the four-second floor and 120 reach the
    /// ten-second ceiling.
    /// </summary>
    const double CharactersPerSecond = 12;

    readonly Action<string> _display;
    readonly Action<TimeSpan, Action> _runLater;

    string? _message;
    long _generation;
    string _resting = string.Empty;

    public StatusLine(Action<string> display, Action<TimeSpan, Action> runLater)
    {
        _display = display;
        _runLater = runLater;
    }

    /// <summary>The text the bar should be showing right now.</summary>
    public string Text => _message ?? _resting;

    /// <summary>The transient message, if one is on loan (null when the bar is resting).</summary>
    public string? Message => _message;

    /// <summary>How long <paramref name="text"/> may rest: twelve characters a second, never under four seconds, never over ten.</summary>
    public static TimeSpan LifetimeOf(string? text)
    {
        // A null or empty text gives zero seconds, which the floor raises to four.
        var lifetime = TimeSpan.FromSeconds((text?.Length ?? 0) / CharactersPerSecond);
        if (lifetime < MinimumLifetime)
        {
            return MinimumLifetime;
        }

        return lifetime > MaximumLifetime ? MaximumLifetime : lifetime;
    }

    /// <summary>Sets the permanent state the bar returns to once no message is showing.</summary>
    public void SetResting(string? text)
    {
        _resting = text ?? string.Empty;
        _message = null;
        // Bumping the generation disarms any pending expiry, so an old timer cannot clear the new
        // resting state.
        _generation++;
        _display(Text);
    }

    /// <summary>Shows <paramref name="text"/> as a transient message; unless it is progress text it expires after its lifetime, and a later message supersedes it.</summary>
    public void Show(string? text, StatusKind kind = StatusKind.Notice)
    {
        _message = text ?? string.Empty;
        // The callback captures this value; any later Show, Clear or SetResting bumps the counter
        // and makes the callback do nothing.
        var generation = ++_generation;
        _display(Text);

        // Progress text is rewritten as the work moves on and does not expire.
        if (kind is StatusKind.Progress)
        {
            return;
        }

        // A message older than this one must never clear its successor, and must never
        // bring back a bar this one has since replaced.
        _runLater(LifetimeOf(_message), () =>
        {
            if (generation == _generation)
            {
                Clear();
            }
        });
    }

    /// <summary>Disarms any pending expiry and returns to the resting state immediately.</summary>
    public void Clear()
    {
        // The bump happens even with no message showing, so an expiry armed earlier is still
        // disarmed.
        _generation++;
        if (_message is null)
        {
            return;
        }

        _message = null;
        _display(Text);
    }
}
