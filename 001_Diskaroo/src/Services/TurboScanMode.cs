namespace Diskaroo.Services;

/// <summary>How the Turbo scanner actually walked the tree.</summary>
public enum TurboScanMode
{
    /// <summary>One folder at a time, like the classic scanner.</summary>
    Sequential,
    /// <summary>The root's subfolders walked on several threads at once.</summary>
    Parallel,
}
