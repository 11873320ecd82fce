using System.Windows;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// The app's brightness — Dark (the default) or Light — applied to the palette the whole UI reads.
///
/// <para>Each palette is its own dictionary under Resources/.</para>
///
/// <para>Switching swaps the ACTIVE dictionary's source, in place. Removing and re-adding the
/// merged dictionary would leave a window drawn in the displaced palette until it happened to
/// redraw, and adding a second one would make every key resolution ambiguous.</para>
/// </summary>
public static class AppTheme
{
    public const string Light = "Light";
    public const string Dark = "Dark";

    internal const string DarkDictionary = "pack://application:,,,/Resources/MarkdlyColors.xaml";
    internal const string LightDictionary = "pack://application:,,,/Resources/MarkdlyColors.Light.xaml";

    private static ResourceDictionary? _current;

    public static bool IsLight { get; private set; }

    /// <summary>Raised after the palette has changed, so owners can redraw pixel caches.</summary>
    public static event EventHandler? Changed;

    /// <summary>The canonical mode string for whichever palette is active.</summary>
    public static string Mode => IsLight ? Light : Dark;

    /// <summary>
    /// Any value other than Light — including null, empty, and legacy "Auto" — is Dark. Canonical
    /// settings compare against <see cref="Light"/> exactly once.
    /// </summary>
    public static string Normalize(string? mode) =>
        string.Equals(mode?.Trim(), Light, StringComparison.OrdinalIgnoreCase) ? Light : Dark;

    /// <summary>Swaps the palette that <c>DynamicResource</c> bindings resolve against.</summary>
    public static void Apply(string mode)
    {
        var wantLight = Normalize(mode) == Light;

        var app = Application.Current;
        // Without an Application the choice is only recorded. IsLight is still set, so Mode and
        // Toggle reflect it.
        if (app is null)
        {
            // Nothing to swap yet; remember the choice so the first Apply after one exists is right.
            IsLight = wantLight;
            return;
        }

        var target = new ResourceDictionary { Source = new Uri(wantLight ? LightDictionary : DarkDictionary, UriKind.Absolute) };

        var merged = app.Resources.MergedDictionaries;

        // Replace the merged entry IN PLACE. Removing it and inserting a second one would
        // briefly hold both palettes, and then every resource lookup becomes ambiguous.
        var index = _current is null ? -1 : merged.IndexOf(_current);
        // On the first Apply, or if the tracked dictionary was removed elsewhere, slot 0 is
        // assumed to hold the palette from App.xaml and is overwritten.
        if (index < 0)
        {
            index = merged.Count > 0 ? 0 : -1;
        }

        if (index >= 0)
        {
            // The indexer replaces the entry in one step, so the collection never holds both
            // palettes.
            merged[index] = target;
        }
        else
        {
            // Inserting at 0 puts the palette first, so later merged dictionaries can still
            // override its keys.
            merged.Insert(0, target);
        }

        _current = target;
        IsLight = wantLight;

        // Title bars are refreshed before Changed fires, so handlers see windows already
        // consistent with the new palette.
        ApplyToOpenWindows();

        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Flips between the two palettes and returns the new canonical mode.</summary>
    public static string Toggle()
    {
        Apply(IsLight ? Dark : Light);
        return Mode;
    }

    /// <summary>
    /// Re-derives the title-bar colours from the active palette on every window that is already
    /// open.
    ///
    /// <para>The merged dictionary swaps in place, so <c>DynamicResource</c> catches up on its
    /// own. The title bar is the one thing that cannot follow: it is painted by Windows through
    /// the immersive-dark-mode setting, recomputed only at wire-up. Without this pass a
    /// window opened before the switch keeps a caption that contradicts the chrome beneath it
    /// until it is closed again.</para>
    /// </summary>
    public static void ApplyToOpenWindows()
    {
        var app = Application.Current;
        if (app is null) return;

        // Pinned-dark windows keep their palette: resetting their caption here would make it the exact
        // mismatch the pin prevents.
        foreach (Window window in app.Windows)
        {
            // Windows implementing IPinnedDarkWindow are skipped, so their captions stay dark
            // whatever the app mode.
            if (window is IPinnedDarkWindow) continue;
            LanvabexWindowChrome.Apply(window, isDark: !IsLight);
        }
    }
}
