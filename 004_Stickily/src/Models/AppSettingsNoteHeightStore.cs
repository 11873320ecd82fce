namespace Stickily.Models;

/// <summary>Keeps the note height scale in <see cref="AppSettings"/>.</summary>
public sealed class AppSettingsNoteHeightStore(AppSettings settings) : INoteHeightStore
{
    public double Load() => settings.NoteHeightScale;

    public void Save(double scale)
    {
        settings.NoteHeightScale = scale;
        settings.Save();
    }
}
