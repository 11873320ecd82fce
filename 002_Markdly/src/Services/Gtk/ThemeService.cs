using System.IO;
using System.Text.RegularExpressions;
using Markdly.Models;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// The document theme and the user's custom CSS for the preview, the visual editor and exports.
/// The choice lives in the app settings; the CSS text in custom.css. <see cref="Changed"/> fires
/// (on the caller's thread) whenever any of them changes.
/// </summary>
public sealed class ThemeService
{
    /// <summary>The built-in document themes; Standard adds no CSS.</summary>
    public enum PreviewTheme { Standard, Serif, Mono, Minimal }

    /// <summary>
    /// Starter content for the custom CSS when no custom.css exists yet. Every line is a comment,
    /// so it changes nothing until the writer uncomments.
    /// </summary>
    public const string StarterCustomCss = """
        /* Custom CSS for Markdly preview
           Paste anything. Selectors match the rendered HTML inside the body.
           Examples:

           body { max-width: 720px; }
           h1 { color: #c0392b; }
           pre { background: #0b1020; color: #e3e9ff; }
        */
        """;

    private const string SerifCss = """
        body { font-family: "Iowan Old Style", "Palatino Linotype", Palatino, Georgia, serif; max-width: 720px; padding: 48px 40px; }
        h1, h2, h3, h4, h5, h6 { font-family: "Iowan Old Style", "Palatino Linotype", Palatino, Georgia, serif; font-weight: 600; }
        p { line-height: 1.75; }
        blockquote { font-style: italic; border-left-width: 4px; padding-left: 20px; }
        """;

    private const string MonoCss = """
        body { font-family: "JetBrains Mono", "DejaVu Sans Mono", "Fira Code", monospace; font-size: 13px; line-height: 1.7; max-width: 800px; }
        h1, h2, h3, h4, h5, h6 { font-family: "JetBrains Mono", "DejaVu Sans Mono", monospace; font-weight: 700; }
        a { text-decoration: underline; }
        """;

    private const string MinimalCss = """
        body { max-width: 620px; padding: 64px 32px; font-size: 17px; line-height: 1.7; }
        h1 { font-size: 1.9em; border-bottom: none; }
        h2 { font-size: 1.4em; border-bottom: none; }
        p { margin-bottom: 1.25em; }
        """;

    private static readonly Regex Comments = new(@"/\*[\s\S]*?(\*/|$)", RegexOptions.Compiled);

    private readonly AppSettings _settings;
    private string _customCss;

    public ThemeService(AppSettings settings)
    {
        _settings = settings;
        // A first run has no custom.css yet — hand it the starter comment to edit.
        _customCss = LoadCustomCss() ?? StarterCustomCss;
    }

    public event Action? Changed;

    public string CustomCssFilePath => AppPaths.CustomCssFile;

    /// <summary>Unknown or empty names in the settings read as Standard.</summary>
    public PreviewTheme SelectedTheme
    {
        get => Enum.TryParse<PreviewTheme>(_settings.SelectedTheme, out var t) ? t : PreviewTheme.Standard;
        set
        {
            if (value == SelectedTheme) return;
            _settings.SelectedTheme = value.ToString();
            _settings.Save();
            Changed?.Invoke();
        }
    }

    public bool UseCustomCss
    {
        get => _settings.UseCustomCss;
        set
        {
            if (value == _settings.UseCustomCss) return;
            _settings.UseCustomCss = value;
            _settings.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Each change is written to custom.css straight away.</summary>
    public string? CustomCss
    {
        get => _customCss;
        set
        {
            var css = value ?? "";
            if (css == _customCss) return;
            _customCss = css;
            SaveCustomCss();
            Changed?.Invoke();
        }
    }

    /// <summary>True when the CSS holds anything besides comments and whitespace.</summary>
    public static bool HasRules(string? css) =>
        !string.IsNullOrWhiteSpace(css) && !string.IsNullOrWhiteSpace(Comments.Replace(css, ""));

    /// <summary>
    /// The CSS exported documents carry: the theme first, then the enabled custom CSS, so custom
    /// rules at equal specificity win.
    /// </summary>
    public string ExportCss()
    {
        var css = SelectedTheme switch
        {
            PreviewTheme.Serif => SerifCss,
            PreviewTheme.Mono => MonoCss,
            PreviewTheme.Minimal => MinimalCss,
            _ => "",
        };
        if (UseCustomCss && HasRules(_customCss))
            css += "\n/* user custom.css */\n" + _customCss;
        return css;
    }

    private void SaveCustomCss()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CustomCssFilePath)!);
            File.WriteAllText(CustomCssFilePath, _customCss);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "ThemeService: failed to save custom.css.", ex);
        }
    }

    private string? LoadCustomCss()
    {
        try { return File.Exists(CustomCssFilePath) ? File.ReadAllText(CustomCssFilePath) : null; }
        catch (IOException) { return null; }
    }
}
