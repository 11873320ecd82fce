namespace Markdly.ViewModels;

/// <summary>
/// What the cloud button shows for the current document.
/// </summary>
public enum CloudButtonState
{
    /// <summary>The document is not in the cloud.</summary>
    NotInCloud,

    /// <summary>The user is not signed in.</summary>
    SignedOut,

    /// <summary>The document is being uploaded.</summary>
    Uploading,

    /// <summary>The document is in the cloud and up to date.</summary>
    InCloud,

    /// <summary>The cloud copy is out of date.</summary>
    Stale,
}
