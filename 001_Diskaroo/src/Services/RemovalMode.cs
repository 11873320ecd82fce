namespace Diskaroo.Services;

/// <summary>How a confirmed Collector removal is carried out.</summary>
public enum RemovalMode
{
    /// <summary>Reversible: moved to the XDG Trash.</summary>
    MoveToTrash,
    /// <summary>Deleted from disk; cannot be undone.</summary>
    Permanent,
}
