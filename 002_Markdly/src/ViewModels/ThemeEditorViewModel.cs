using System;
using System.Collections.ObjectModel;
using Markdly.Services;
using TalviDex;

namespace Markdly.ViewModels;

/// <summary>
/// Edit view for the theme + user CSS, shown full-pane inside the theme sheet.
/// Theme selection and the enable switch write straight through to
/// <see cref="ThemeService"/>; the CSS box writes through per keystroke.
/// </summary>
public sealed class ThemeEditorViewModel : ViewModelBase
{
    private readonly ThemeService _theme;
    private readonly AnalyticsService? _analytics;

    private string? _selectedThemeName;
    private bool _useCustomCss;
    private string? _customCss;

    /// <summary>Warning shown while custom CSS is on but the text parses to no
    /// rules: the overlay has no effect.</summary>
    public const string OnlyCommentsNote =
        "Everything in the box is inside a comment, between /* and */, so nothing changes yet. " +
        "Write your rules after the */ line.";

    public ThemeEditorViewModel(ThemeService theme, AnalyticsService? analytics = null)
    {
        _theme = theme;
        _analytics = analytics;
        // Picker entries are enum names, so SelectedThemeName must round-trip through
        // Enum.TryParse.
        foreach (var t in Enum.GetValues<ThemeService.PreviewTheme>())
            Themes.Add(t.ToString());
        // Fields are seeded directly, bypassing the setters, so opening the editor writes nothing
        // back and tracks no analytics.
        _selectedThemeName = _theme.SelectedTheme.ToString();
        _useCustomCss = _theme.UseCustomCss;
        _customCss = _theme.CustomCss;

        // Goes through the CustomCss setter, so the starter text is written to the service and
        // OnlyComments is refreshed.
        ResetCssCommand = new RelayCommand(() => CustomCss = ThemeService.StarterCustomCss);
        DoneCommand = new RelayCommand(() => CloseRequested?.Invoke());
    }

    public ObservableCollection<string> Themes { get; } = new();

    /// <summary>Theme name bound to the picker.</summary>
    public string? SelectedThemeName
    {
        get => _selectedThemeName;
        set
        {
            // A name that does not parse still updates the picker field but leaves the service and
            // analytics untouched.
            if (SetField(ref _selectedThemeName, value) &&
                Enum.TryParse<ThemeService.PreviewTheme>(value, out var theme))
            {
                _theme.SelectedTheme = theme;
                _analytics?.Track("theme_changed", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["theme"] = value,
                });
            }
        }
    }

    public bool UseCustomCss
    {
        get => _useCustomCss;
        set
        {
            if (SetField(ref _useCustomCss, value))
            {
                _theme.UseCustomCss = value;
                _analytics?.Track("custom_css_toggled", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["enabled"] = value,
                });
                // OnlyComments depends on both the switch and the text, so both setters notify it.
                OnPropertyChanged(nameof(OnlyComments));
            }
        }
    }

    public string? CustomCss
    {
        get => _customCss;
        set
        {
            if (SetField(ref _customCss, value))
            {
                // Written on every keystroke with no debounce; each change reaches the service
                // straight away.
                _theme.CustomCss = value;
                OnPropertyChanged(nameof(OnlyComments));
            }
        }
    }

    /// <summary>True when the overlay is switched on but the CSS text has no
    /// rules.</summary>
    public bool OnlyComments
        => _useCustomCss && !ThemeService.HasRules(_customCss);

    public string CustomCssFilePath => _theme.CustomCssFilePath;

    /// <summary>Restores the starter snippet into the box.</summary>
    public RelayCommand ResetCssCommand { get; }

    public RelayCommand DoneCommand { get; }

    public event Action? CloseRequested;
}
