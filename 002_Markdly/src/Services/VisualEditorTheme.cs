namespace Markdly.Services;

/// <summary>
/// One editor theme. The page stylesheet defines these by name; <see cref="Background"/>
/// is the level-raised surface the native shell uses, so the page body can sit
/// on the same raised background when the caller supplies it.
/// </summary>
public sealed record VisualEditorTheme(
    string Name,
    string ColorScheme,
    string Background,
    string BodyFont,
    string HeadingFont,
    string CodeFont);
