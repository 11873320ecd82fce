namespace Markdly.Services;

/// <summary>
/// What a document window reports for review: its view mode, file name,
/// title and whether its sidebar is open.
/// </summary>
internal interface IReviewDocumentWindow
{
    /// <summary>The logical review mode name: rich or preview.</summary>
    string ReviewViewMode { get; }

    /// <summary>The current file name.</summary>
    string ReviewFileName { get; }

    /// <summary>The document title.</summary>
    string ReviewTitle { get; }

    /// <summary>Whether the document sidebar is open.</summary>
    bool ReviewSidebarOpen { get; }
}
