// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.UndoStack (not served): the document's replaces,
// grouped per update, undone and redone by replacing back.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class UndoStack
{
    private readonly Stack<List<(int Offset, string Removed, string Inserted)>> _undo = new();
    private readonly Stack<List<(int Offset, string Removed, string Inserted)>> _redo = new();
    private List<(int Offset, string Removed, string Inserted)>? _group;
    private TextDocument? _document;

    /// <summary>False while an undo or redo replays, so the replay is not recorded as a new change.</summary>
    public bool AcceptChanges { get; private set; } = true;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    internal void Attach(TextDocument document) => _document = document;

    internal void StartGroup() => _group ??= new();

    internal void EndGroup()
    {
        if (_group is { Count: > 0 }) _undo.Push(_group);
        _group = null;
    }

    internal void Push(int offset, string removed, string inserted)
    {
        if (!AcceptChanges) return;
        _redo.Clear();
        if (_group is not null) _group.Add((offset, removed, inserted));
        else _undo.Push(new() { (offset, removed, inserted) });
    }

    /// <summary>
    /// An open update does not stop an undo or redo here; AvalonEdit throws when one is run while
    /// an undo group is open.
    /// </summary>
    public bool Undo()
    {
        if (!CanUndo || _document is null) return false;
        var group = _undo.Pop();
        Replay(() =>
        {
            for (int i = group.Count - 1; i >= 0; i--)
                _document.Replace(group[i].Offset, group[i].Inserted.Length, group[i].Removed);
        });
        _redo.Push(group);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo || _document is null) return false;
        var group = _redo.Pop();
        Replay(() =>
        {
            foreach (var change in group)
                _document.Replace(change.Offset, change.Removed.Length, change.Inserted);
        });
        _undo.Push(group);
        return true;
    }

    private void Replay(Action replay)
    {
        AcceptChanges = false;
        try
        {
            using (_document!.RunUpdate()) replay();
        }
        finally
        {
            AcceptChanges = true;
        }
    }
}
