/*
 * Builds extra preview CSS from a bundled document theme chosen by name plus optional user CSS
 * kept in a file. The theme name and the custom-CSS switch live in AppSettings and are saved as
 * soon as they change. The custom CSS text is held in memory and reaches disk only through
 * SaveCustomCss. ExtraCss joins the two in a fixed order into one string.
 */
using System.IO;
using System.Windows;
using Markdly.Models;
using Markdly.Utilities;

namespace Markdly.Services;

public sealed class ThemeService
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Starter content for the custom CSS when no custom.css exists yet.
    /// Every line is a comment, so it parses to an empty stylesheet and changes nothing until
    /// the writer uncomments.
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

    /// <summary>
    /// Bundled theme stylesheets, picked by ThemeCssFor through the names listed in BundledThemes.
    /// </summary>
    public const string SerifProCss = """
        body {
            font-family: "Iowan Old Style", "Palatino Linotype", Palatino, Georgia, serif;
            max-width: 720px;
            padding: 48px 40px;
        }
        h1, h2, h3, h4, h5, h6 {
            font-family: "Iowan Old Style", "Palatino Linotype", Palatino, Georgia, serif;
            font-weight: 600;
            letter-spacing: -0.01em;
        }
        h1 { font-size: 2.25em; }
        p { line-height: 1.75; }
        blockquote {
            font-style: italic;
            border-left-width: 4px;
            padding-left: 20px;
        }
        """;

    public const string MonoCss = """
        body {
            font-family: "JetBrains Mono", "Cascadia Code", "SF Mono", "Fira Code", Consolas, monospace;
            font-size: 13px;
            line-height: 1.7;
            max-width: 800px;
        }
        h1, h2, h3, h4, h5, h6 {
            font-family: "JetBrains Mono", "Cascadia Code", Consolas, monospace;
            font-weight: 700;
        }
        code, pre code { font-size: 0.95em; }
        a { text-decoration: underline; }
        """;

    public const string MinimalCss = """
        body {
            max-width: 620px;
            padding: 64px 32px;
            font-size: 17px;
            line-height: 1.7;
        }
        h1 { font-size: 1.9em; border-bottom: none; margin-bottom: 0.6em; }
        h2 { font-size: 1.4em; border-bottom: none; }
        h3 { font-size: 1.15em; }
        p { margin-bottom: 1.25em; }
        hr { margin: 3em auto; width: 40%; }
        """;

    private readonly string _customCssPath = AppPaths.CustomCssFile;

    /// <summary>
    /// Edits stay in memory until SaveCustomCss writes them.
    /// </summary>
    public string CustomCss { get; set; } = "";

    public ThemeService(AppSettings settings)
    {
        // Kept by reference: the setters below change this object and call its Save.
        _settings = settings;
        // A first run has no custom.css yet — hand it the starter comment to edit.
        CustomCss = LoadCustomCss() ?? StarterCustomCss;
    }

    /// <summary>Resolves the shared app settings.</summary>
    public ThemeService() : this(((App)Application.Current).Settings)
    {
    }

    /// <summary>The bundled themes.</summary>
    public static IReadOnlyList<string> BundledThemes => new[] { "Serif Pro", "Mono", "Minimal" };

    public string SelectedTheme
    {
        // A null stored name reads as empty, which ThemeCssFor maps to no theme CSS.
        get => _settings.SelectedTheme ?? "";
        set
        {
            // Each assignment saves the settings at once; null is stored as empty.
            _settings.SelectedTheme = value ?? "";
            _settings.Save();
        }
    }

    public bool UseCustomCss
    {
        get => _settings.UseCustomCss;
        set
        {
            _settings.UseCustomCss = value;
            _settings.Save();
        }
    }

    public string CustomCssPath => _customCssPath;

    /// <summary>
    /// Example: with Mono selected and custom CSS on, the result is MonoCss, a newline, the marker
    /// comment, a newline, then the custom text; with no theme and custom CSS off it is empty. The
    /// all-comment starter text is not whitespace, so it is appended too, though it styles nothing.
    /// </summary>
    public string ExtraCss()
    {
        // The document theme's CSS comes first; enabled custom CSS appends after it.
        var css = "";
        var doc = ThemeCssFor(SelectedTheme);
        if (!string.IsNullOrEmpty(doc))
            css += doc;
        if (UseCustomCss && !string.IsNullOrWhiteSpace(CustomCss))
            css += "\n/* user custom.css */\n" + CustomCss;
        return css;
    }

    /// <summary>Document-theme-only CSS.</summary>
    public string DocumentThemeCss() => ThemeCssFor(SelectedTheme);

    public void SaveCustomCss()
    {
        // Creates the folder first when it is missing; any I/O error is logged, not thrown, so the
        // caller gets no failure signal.
        try
        {
            var dir = Path.GetDirectoryName(_customCssPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_customCssPath, CustomCss);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("save", "ThemeService: failed to save custom.css.", ex);
        }
    }

    private string? LoadCustomCss()
    {
        try
        {
            // Null for a missing or unreadable file lets the constructor fall back to the starter
            // text.
            return File.Exists(_customCssPath) ? File.ReadAllText(_customCssPath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the BundledThemes names; any other name gives an empty
    /// string.
    /// </summary>
    private static string ThemeCssFor(string name) => name switch
    {
        "Serif Pro" => SerifProCss,
        "Mono" => MonoCss,
        "Minimal" => MinimalCss,
        _ => ""
    };
}
