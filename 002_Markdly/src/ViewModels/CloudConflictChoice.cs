namespace Markdly.ViewModels;

/// <summary>
/// The choice offered when the cloud copy has moved on since the document was opened.
/// </summary>
public enum CloudConflictChoice
{
    /// <summary>Overwrite the cloud copy now.</summary>
    KeepMine,

    /// <summary>Use the newer cloud copy.</summary>
    UseCloud,

    /// <summary>Leave everything alone.</summary>
    Cancel,
}
