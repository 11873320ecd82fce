namespace Stickily.Models;

/// <summary>
/// The open note's extra height. A drag resizes it from where the drag began; the result is
/// clamped to what the screen allows and saved when the drag ends. The panel grows by the
/// extra only while a note is open.
/// </summary>
public sealed class NoteHeightModel
{
    private readonly INoteHeightStore _store;
    private double _wanted;
    private double _dragStart;
    private double _screenAllowance = double.PositiveInfinity;
    private bool _isNoteOpen;

    public NoteHeightModel(INoteHeightStore store)
    {
        _store = store;
        _wanted = NoteHeight.ExtraFromScale(store.Load());
    }

    /// <summary>Raised whenever <see cref="Extra"/> or <see cref="PanelExtra"/> may have changed.</summary>
    public event Action? Changed;

    /// <summary>Raised as a drag begins, so the owner can re-measure the room first.</summary>
    public event Action? ResizeStarting;

    public bool IsResizing { get; private set; }

    /// <summary>The extra height in pixels, clamped to the screen's room.</summary>
    public double Extra => Math.Max(0, Math.Min(_wanted, _screenAllowance));

    /// <summary>What the panel adds for the note: the extra while a note is open, otherwise nothing.</summary>
    public double PanelExtra => _isNoteOpen ? Extra : 0;

    public bool IsNoteOpen
    {
        get => _isNoteOpen;
        set
        {
            if (_isNoteOpen == value) return;
            _isNoteOpen = value;
            Changed?.Invoke();
        }
    }

    /// <summary>The most extra height the screen leaves room for.</summary>
    public double ScreenAllowance
    {
        get => _screenAllowance;
        set
        {
            var room = Math.Max(0, value);
            if (room.Equals(_screenAllowance)) return;
            _screenAllowance = room;
            Changed?.Invoke();
        }
    }

    public void BeginResize()
    {
        ResizeStarting?.Invoke();
        // The drag starts from what is shown, so a clamped height does not jump.
        _dragStart = Extra;
        IsResizing = true;
    }

    public void ResizeBy(double delta)
    {
        if (!IsResizing) return;
        var max = Math.Min(_screenAllowance, NoteHeight.ExtraFromScale(NoteHeight.MaxScale));
        _wanted = Math.Clamp(_dragStart + delta, 0, Math.Max(0, max));
        Changed?.Invoke();
    }

    public void EndResize()
    {
        if (!IsResizing) return;
        IsResizing = false;
        _store.Save(NoteHeight.ScaleFromExtra(_wanted));
    }

    /// <summary>Back to the base height, saved at once.</summary>
    public void Reset()
    {
        IsResizing = false;
        _wanted = 0;
        _store.Save(1.0);
        Changed?.Invoke();
    }
}
