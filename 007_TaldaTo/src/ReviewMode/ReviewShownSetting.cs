using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>The shape of the settings file (<c>settings.json</c>, in
/// <see cref="ReviewDraftStore.AppRoot"/>, not inside <c>Draft\</c>, so
/// <see cref="ReviewDraftStore.Clear"/> does not delete it).</summary>
internal sealed record ReviewShownSettingFile(bool Shown);

/// <summary>
/// Whether to present the review at every sign-in, remembered.
/// </summary>
/// <remarks>
/// A small local JSON file. Never throws: a setting that cannot be read or
/// written is the setting's default (shown) — presenting the review is never
/// suppressed by this file's state.
/// </remarks>
public sealed class ReviewShownSetting
{
    public string Path { get; }

    public ReviewShownSetting(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
    }

    /// <summary>The file for a given app's own name — one per
    /// <paramref name="appSlug"/>, like
    /// <see cref="ReviewDraftStore.AppDirectory"/>.</summary>
    public static string AppPath(string appSlug) =>
        System.IO.Path.Combine(ReviewDraftStore.AppRoot(appSlug), "settings.json");

    /// <summary>The stored value, or true (shown) if there is no file, it does
    /// not read, or it is not shaped as this setting expects.</summary>
    public bool Read()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return true;
            }

            // A file holding the JSON literal null gives a null record, so it also reads as shown.
            return JsonSerializer.Deserialize(File.ReadAllBytes(Path), ReviewModeJsonContext.Default.ReviewShownSettingFile)?.Shown
                ?? true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A setting that cannot be taken answers as unrecorded — shown.
            return true;
        }
    }

    /// <summary>Record <paramref name="shown"/>. Does nothing if it cannot be
    /// written.</summary>
    public void Write(bool shown)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Written in place, not through a temporary file; a torn write fails to parse and so
            // reads as shown.
            File.WriteAllBytes(Path, JsonSerializer.SerializeToUtf8Bytes(new ReviewShownSettingFile(shown), ReviewModeJsonContext.Default.ReviewShownSettingFile));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
