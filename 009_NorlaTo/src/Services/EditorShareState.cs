namespace NorlaTo.Services;

/// <summary>
/// The editor's record of what is saved where, as arithmetic over values. It touches no UI,
/// threads, timers or file system, so it can be tested without a window.
///
/// • The file the editor stands for is the last save copy when there is one, and the capture
///   itself when there is not.
/// • There is something unsaved when the screen differs from what's on disk, or when the last
///   save copy has gone missing.
/// </summary>
public sealed class EditorShareState
{
    // The capture the editor opened.
    readonly string _imagePath;

    // The latest save copy; null while the editor's file is still the capture itself.
    string? _lastSavedCopy;

    // True while what's on screen is not what's on disk.
    bool _screenDiffers;

    /// <summary>
    /// The capture path is fixed for the editor's life; only the save copy moves.
    /// </summary>
    public EditorShareState(string imagePath) => _imagePath = imagePath;

    // Making a pixel differ from what's on disk.
    public void Edited() => _screenDiffers = true;

    // The editor just wrote a copy and opened it in place. What's on screen is now exactly
    // what's on disk there.
    public void SavedCopy(string path)
    {
        // Only a save copy clears the flag; a copy that later vanishes from disk still counts as
        // unsaved through the existence check.
        _lastSavedCopy = path;
        _screenDiffers = false;
    }

    // The original file was replaced and the screen already shows it. Nothing is unsaved, and
    // the older copy no longer says what is on disk, so it is forgotten.
    public void ReplacedOriginal()
    {
        // Forgetting the copy sends the current path back to the capture, which now holds what's
        // on screen.
        _lastSavedCopy = null;
        _screenDiffers = false;
    }

    // The editor just overwrote the file it shows in place.
    public void SavedToDisk()
    {
    }

    // Whether there is anything to save: the screen differs from what's on disk, or the last
    // save copy is gone.
    public bool HasUnsavedChanges(Func<string, bool> fileExists)
        => _screenDiffers || (_lastSavedCopy is { } copy && !fileExists(copy));

    // The editor's actual save file: the last save copy, else the capture.
    public string CurrentPath(Func<string, bool> fileExists)
        => _lastSavedCopy ?? _imagePath;
}
