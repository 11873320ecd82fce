using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace Markdly.Services;

/// <summary>The decision for one open, with no window side effects so the whole matrix is testable.</summary>
public enum DocumentDestination
{
    /// <summary>The single untouched blank document takes the file in place.</summary>
    FrontTab,
    NewTab,
    NewWindow,
}

public static class DocumentPlacementRules
{
    /// <summary>
    /// An untouched front tab takes the file in place. Otherwise "New windows" mode opens a new
    /// window unless <paramref name="keepsOneWindow"/> is set, in which case the file joins this
    /// window's tabs.
    /// </summary>
    public static DocumentDestination ForOpenedFile(NewDocumentPlacement placement, bool frontTabIsUntouched, bool keepsOneWindow)
    {
        // The untouched-tab check comes first, so a blank front tab is reused even in "New
        // windows" mode.
        if (frontTabIsUntouched) return DocumentDestination.FrontTab;
        return placement == NewDocumentPlacement.Windows && !keepsOneWindow
            ? DocumentDestination.NewWindow
            : DocumentDestination.NewTab;
    }

    /// <summary>A new document (File ▸ New) opens in a new window in "New windows" mode unless <paramref name="keepsOneWindow"/> is set; otherwise in a new tab.</summary>
    public static DocumentDestination ForNewDocument(NewDocumentPlacement placement, bool keepsOneWindow) =>
        placement == NewDocumentPlacement.Windows && !keepsOneWindow ? DocumentDestination.NewWindow : DocumentDestination.NewTab;

    /// <summary>
    /// Duplicate detection must run before any tab, empty-tab, window, or close decision: opening a
    /// second copy of a file that is already open focuses the tab that has it. The match uses the
    /// same full-path rule as the duplicate-save guard, case-insensitively, since Windows file names
    /// are and this is compared against paths from the file dialog as well as from Recent.
    /// </summary>
    public static (int Window, int Index)? FindOpen(IReadOnlyList<IReadOnlyList<string>> windows, string path)
    {
        // A blank path never matches, so it cannot focus a tab that has no file.
        if (string.IsNullOrWhiteSpace(path)) return null;
        for (var w = 0; w < windows.Count; w++)
        {
            for (var t = 0; t < windows[w].Count; t++)
            {
                // The first match in window order, then tab order, wins when duplicates exist.
                if (IsSameFile(windows[w][t], path)) return (w, t);
            }
        }

        return null;
    }

    /// <summary>One rule both the duplicate-open check and the reload's stale-file check use, so trailing separators and case can never disagree between them.</summary>
    public static bool IsSameFile(string one, string other)
    {
        if (string.IsNullOrWhiteSpace(one) || string.IsNullOrWhiteSpace(other)) return false;
        try
        {
            return string.Equals(Normalized(one), Normalized(other), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or SecurityException)
        {
            // When a path cannot be resolved, the fallback is a plain case-insensitive compare of
            // the raw strings rather than throwing.
            return string.Equals(one, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string Normalized(string path)
    {
        var full = Path.GetFullPath(path);
        // Never trim the volume root or a UNC share root.
        var root = Path.GetPathRoot(full) ?? "";
        // Trailing separators are trimmed so "C:\docs\" and "C:\docs" match, but "C:\" keeps its
        // slash because it is the root.
        return full.Length <= root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Closing the last document closes the window unless it is the last one, which stays empty.</summary>
    public static bool LastTabClosesWindow(int otherDocumentWindows) => otherDocumentWindows > 0;

    /// <summary>The window a closed tab hands focus to: the most recently in front among the windows that remain. Null when none does.</summary>
    public static T? NextInFront<T>(IReadOnlyList<T> frontOrder, T closing) where T : class
    {
        foreach (var window in frontOrder)
        {
            // Windows are compared by reference, so the closing window is skipped even when
            // another compares equal to it.
            if (!ReferenceEquals(window, closing)) return window;
        }

        return null;
    }
}
