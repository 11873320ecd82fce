namespace Markdly.Services;

/// <summary>What to do with the files that were being edited when the last
/// session ended without notice.</summary>
public enum RecoveryOnQuit
{
    /// <summary>Delete them.</summary>
    Clear,

    /// <summary>Keep them, so the next launch resumes right where this one was.</summary>
    Keep,
}

/// <summary>How a rename resolved, from <see cref="LibraryService.RenameDocumentAsync"/>.</summary>
public enum RenameStatus
{
    /// <summary>The rename went through; the caller must adopt the returned document.</summary>
    Ok,

    /// <summary>The trimmed name was the current one: nothing to refresh, nothing to report.</summary>
    Unchanged,

    /// <summary>The user said no at an overwrite question.</summary>
    Cancelled,

    /// <summary>Blank, or the platform would not accept the name.</summary>
    Invalid,
}

/// <summary>How a status update should read, and how long it should stick around.</summary>
public enum StatusKind
{
    /// <summary>Plain confirmation or error text.</summary>
    Notice,

    /// <summary>Work is happening.</summary>
    Progress,
}
