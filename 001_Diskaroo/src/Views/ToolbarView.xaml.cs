/*
 * Turns toolbar clicks and filter typing into events for a host; apart from the filter debounce it
 * keeps no state of its own. The host pushes state back through the Set methods. Each toggle
 * handler sets every button in its group, so only one stays checked. Filter text is raised only
 * after 150 ms without typing. The theme button reads the current appearance from App settings and
 * raises the next one in the cycle System, Light, Dark, System, leaving it to the host to apply it
 * and call SetAppearance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Diskaroo.Models;
using Diskaroo.ViewModels;

namespace Diskaroo.Views;

/// <summary>
/// Main toolbar: scan, rescan, folder filter, view-mode toggle, the
/// color-mode toggle, theme and settings. All events are raised to the host.
/// </summary>
public partial class ToolbarView : UserControl
{
    public event EventHandler? ScanVolumeRequested;
    public event EventHandler? ScanFolderRequested;
    public event EventHandler? RescanRequested;
    /// <summary>
    /// Carries the whole filter text, possibly empty, once typing pauses.
    /// </summary>
    public event EventHandler<string>? FilterChanged;
    public event EventHandler<ViewMode>? ViewModeChanged;
    /// <summary>
    /// The handlers here raise either "Folder" or "Type".
    /// </summary>
    public event EventHandler<string>? ColorModeChanged;
    /// <summary>
    /// Carries the proposed next appearance; nothing here saves or applies it.
    /// </summary>
    public event EventHandler<AppAppearance>? ThemeChanged;
    public event EventHandler? SettingsRequested;

    /// <summary>Debounces the filter text box so fast typing doesn't
    /// raise FilterChanged per keystroke.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _filterDebounceTimer;
    /// <summary>
    /// Holds the latest text; the timer raises whatever is here when it fires, not the text that
    /// started it.
    /// </summary>
    private string _pendingFilter = "";

    public ToolbarView()
    {
        InitializeComponent();
        _filterDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        _filterDebounceTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per pause instead of repeating every
            // 150 ms.
            _filterDebounceTimer.Stop();
            FilterChanged?.Invoke(this, _pendingFilter);
        };
    }

    public void SetRescanEnabled(bool enabled)
    {
        RescanButton.IsEnabled = enabled;
    }

    public void SetViewMode(ViewMode mode)
    {
        ViewTreemapButton.IsChecked = mode == ViewMode.Treemap;
        ViewListButton.IsChecked = mode == ViewMode.List;
        ViewDuplicatesButton.IsChecked = mode == ViewMode.Duplicates;
    }

    public void SetColorMode(string mode)
    {
        // Any value other than "Folder" in any case, null included, checks Type: "folder" checks
        // Folder, "Size" checks Type.
        var isFolder = string.Equals(mode, "Folder", StringComparison.OrdinalIgnoreCase);
        ColorFolderButton.IsChecked = isFolder;
        ColorTypeButton.IsChecked = !isFolder;
    }

    /// <summary>Update the toolbar glyph to reflect the current setting.</summary>
    public void SetAppearance(AppAppearance appearance)
    {
        // The default arm covers System and any other value.
        ThemeGlyph.Text = appearance switch
        {
            AppAppearance.Light => "\uE706",   // sun
            AppAppearance.Dark => "\uE708",    // clear night
            _ => "\uE793",                     // follow system
        };
    }

    // ---------- Handlers ----------

    private void ScanVolumeButton_Click(object sender, RoutedEventArgs e)
        => ScanVolumeRequested?.Invoke(this, EventArgs.Empty);

    private void ScanFolderButton_Click(object sender, RoutedEventArgs e)
        => ScanFolderRequested?.Invoke(this, EventArgs.Empty);

    private void RescanButton_Click(object sender, RoutedEventArgs e)
        => RescanRequested?.Invoke(this, EventArgs.Empty);

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _pendingFilter = FilterBox.Text ?? "";
        FilterPlaceholder.Visibility = string.IsNullOrEmpty(_pendingFilter)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ClearFilterButton.Visibility = string.IsNullOrEmpty(_pendingFilter)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Stop then Start restarts the interval: typing "abc" at 100 ms gaps raises one event, 150
        // ms after "c".
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Text fires TextChanged, so clearing goes through the same debounce and
        // placeholder update as typing.
        FilterBox.Text = "";
    }

    private void ViewTreemapButton_Click(object sender, RoutedEventArgs e)
    {
        // All three are set explicitly, so the clicked button ends up checked whatever the click
        // did to its own state.
        ViewTreemapButton.IsChecked = true;
        ViewListButton.IsChecked = false;
        ViewDuplicatesButton.IsChecked = false;
        ViewModeChanged?.Invoke(this, ViewMode.Treemap);
    }

    private void ViewListButton_Click(object sender, RoutedEventArgs e)
    {
        ViewTreemapButton.IsChecked = false;
        ViewListButton.IsChecked = true;
        ViewDuplicatesButton.IsChecked = false;
        ViewModeChanged?.Invoke(this, ViewMode.List);
    }

    private void ViewDuplicatesButton_Click(object sender, RoutedEventArgs e)
    {
        ViewTreemapButton.IsChecked = false;
        ViewListButton.IsChecked = false;
        ViewDuplicatesButton.IsChecked = true;
        ViewModeChanged?.Invoke(this, ViewMode.Duplicates);
    }

    private void ColorFolderButton_Click(object sender, RoutedEventArgs e)
    {
        ColorFolderButton.IsChecked = true;
        ColorTypeButton.IsChecked = false;
        ColorModeChanged?.Invoke(this, "Folder");
    }

    private void ColorTypeButton_Click(object sender, RoutedEventArgs e)
    {
        ColorFolderButton.IsChecked = false;
        ColorTypeButton.IsChecked = true;
        ColorModeChanged?.Invoke(this, "Type");
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = (Application.Current as App)?.Settings;
        // Without App settings, no ThemeChanged is raised.
        if (settings is null) return;
        // Dark and any other value go back to System.
        var next = settings.Appearance switch
        {
            AppAppearance.System => AppAppearance.Light,
            AppAppearance.Light => AppAppearance.Dark,
            _ => AppAppearance.System,
        };
        ThemeChanged?.Invoke(this, next);
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
        => SettingsRequested?.Invoke(this, EventArgs.Empty);
}
