namespace Markdly.Services;

/// <summary>
/// Where an opened or created document lands, and how an open is recognized as already open. Pure, no GTK,
/// no Gio. Callers pass the answers in plain, which keeps these free of any window or view type.
/// </summary>
public static class DocumentLandings
{
    /// <summary>
    /// An opened file lands in this view when the view is empty, else in a new window when documents are
    /// placed in windows and windows aren't kept to one, else in a new tab.
    /// </summary>
    public static DocumentLanding ForOpened(
        bool inViewIsEmpty,
        NewDocumentPlacement placement,
        bool keepsOneWindow
    )
    {
        if (inViewIsEmpty)
            return DocumentLanding.ThisTab;
        // With placement Windows and keepsOneWindow false, the result is NewWindow. Any other
        // placement, or keepsOneWindow set, gives NewTab.
        return placement == NewDocumentPlacement.Windows && !keepsOneWindow
            ? DocumentLanding.NewWindow
            : DocumentLanding.NewTab;
    }

    /// <summary>
    /// A new document lands in a new window when documents are placed in windows and windows aren't kept
    /// to one, else in a new tab, regardless of whether the frontmost tab is empty.
    /// </summary>
    public static DocumentLanding ForNew(NewDocumentPlacement placement, bool keepsOneWindow) =>
        placement == NewDocumentPlacement.Windows && !keepsOneWindow
            ? DocumentLanding.NewWindow
            : DocumentLanding.NewTab;

    /// <summary>
    /// Where <paramref name="path"/> is already open, as (window index, view index), or null. Every window
    /// and its tabs are searched. Untitled entries have no path and never match.
    /// </summary>
    public static (int Window, int View)? FindOpen(
        IReadOnlyList<IReadOnlyList<string>> windows,
        string? path
    )
    {
        // A blank or null path is treated as untitled, which never matches, so the search is
        // skipped.
        if (string.IsNullOrWhiteSpace(path))
            return null;
        for (int windowIndex = 0; windowIndex < windows.Count; windowIndex++)
        {
            IReadOnlyList<string> views = windows[windowIndex];
            for (int viewIndex = 0; viewIndex < views.Count; viewIndex++)
            {
                // The first match in window order, then tab order, wins. If a path is open twice,
                // later duplicates are never reported.
                if (IsSameFile(views[viewIndex], path))
                    return (windowIndex, viewIndex);
            }
        }
        return null;
    }

    /// <summary>Same file, compared on full paths; null or blank on either side never matches.</summary>
    public static bool IsSameFile(string? one, string? other)
    {
        if (string.IsNullOrWhiteSpace(one) || string.IsNullOrWhiteSpace(other))
            return false;
        // The comparison is ordinal and case-sensitive. On a case-insensitive file system, "A.md"
        // and "a.md" count as different files.
        return string.Equals(Full(one), Full(other), StringComparison.Ordinal);
    }

    private static string Full(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or NotSupportedException
                or PathTooLongException
                or System.Security.SecurityException
            )
        {
            // A path that cannot be resolved is compared as given rather than failing the whole
            // lookup.
            return path;
        }
    }
}
