namespace Stickily.Models;

/// <summary>Loads and saves a note height scale.</summary>
public interface INoteHeightStore
{
    /// <summary>
    /// Load returns the saved scale; Save stores the one given.
    /// </summary>
    double Load();
    void Save(double scale);
}
