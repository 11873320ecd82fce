namespace Markdly.Services;

/// <summary>Everything the editor page boots with.</summary>
public sealed record VisualEditorConfig(
    string Text,
    VisualEditorTheme Theme,
    double FontSize,
    bool ReadOnly,
    string Mode = "visual",
    bool Spellcheck = true,
    string Placeholder = null);
