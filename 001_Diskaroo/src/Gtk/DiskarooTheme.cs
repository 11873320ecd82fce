using System;
using System.Diagnostics;
using TaldaTo.Offer;
using TalviDex;
using Diskaroo.Models;
using Gdk;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>
/// Diskaroo's app-wide CSS. The shared sheet supplies the base chrome; this
/// adds the collector chip, the filter chips, the CTA classes and an explicit
/// button palette so nothing falls back to the ambient system theme.
///
/// Appearance: Light forces the light palette, Dark forces the dark palette,
/// and System follows the GNOME `color-scheme` preference. Apply can be
/// called again to re-theme live.
/// </summary>
internal static class DiskarooTheme
{
    /// <summary>
    /// Created on the first Apply and reused on every later one, so re-theming replaces the loaded
    /// CSS instead of stacking a second provider on the display.
    /// </summary>
    private static CssProvider? _provider;

    /// <summary>
    /// Safe to call again at runtime: each call rebuilds the whole sheet for the resolved
    /// appearance and reloads it into the same provider.
    /// </summary>
    public static void Apply(AppAppearance appearance)
    {
        try
        {
            bool isLight = ResolveIsLight(appearance);
            // The shared sheet comes first so the local rules, loaded in the same provider, win
            // ties of equal specificity by coming later.
            string css = GtkUi.BuildAppCss(OfferTheme.For("diskaroo"), isLight) + LocalCss(isLight);
            // Pin GTK's "prefer dark" window scheme to the chosen appearance so
            // native popdowns read on-theme whether the system is light or dark.
            GtkUi.ApplyWindowScheme(!isLight);

            // With no default display the provider is still created and loaded but never attached,
            // so nothing is styled; later calls won't retry attaching it because the provider is
            // no longer null.
            if (_provider is null)
            {
                _provider = CssProvider.New();
                var display = Gdk.Display.GetDefault();
                if (display != null)
                    StyleContext.AddProviderForDisplay(display, _provider, 600u); // application priority
            }
            // LoadFromData takes a byte length, not a character count; non-ASCII text would be cut
            // short if css.Length were passed.
            _provider.LoadFromData(css, (nint)System.Text.Encoding.UTF8.GetByteCount(css));
        }
        catch { /* theming is cosmetic — never block the UI */ }
    }

    /// <summary>
    /// Resolve the effective light/dark for `appearance`. Light = force the
    /// light palette; Dark = force the dark palette; System = follow the OS
    /// color-scheme, read through `gsettings get org.gnome.desktop.interface
    /// color-scheme`.
    /// </summary>
    internal static bool ResolveIsLight(AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => true,
        AppAppearance.Dark => false,
        _ => !SystemPrefersDark(),
    };

    /// <summary>
    /// Returns true whenever the setting can't be read: gsettings missing, failing to start,
    /// exiting non-zero or taking longer than two seconds. System mode therefore lands on the dark
    /// palette in those cases.
    /// </summary>
    private static bool SystemPrefersDark()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "gsettings",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "get", "org.gnome.desktop.interface", "color-scheme" },
            });
            if (p is not null)
            {
                // Output is read to the end before waiting, so a full stdout pipe can't stall the
                // child while we wait on it. Stderr is redirected but never read.
                var output = p.StandardOutput.ReadToEnd();
                // A substring match, so a value such as 'prefer-dark' counts as dark, while
                // 'default' or 'prefer-light' count as light.
                if (p.WaitForExit(2000) && p.ExitCode == 0)
                    return output.Contains("dark", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { /* fall through to the safe default */ }
        return true; // no preference reported → fall back to our dark default
    }

    /// <summary>
    /// Package-specific CSS on top of the shared app CSS: the collector chip,
    /// crumbs, filter chips, an explicit fill/border/foreground for every
    /// default button, the CTA classes and the popover. These rules load at
    /// application priority, which beats the theme priority regardless of
    /// selector specificity.
    /// </summary>
    private static string LocalCss(bool isLight)
    {
        // Pick the chrome panel colors once for this theme. The accent and
        // danger fills stay the same on every theme.
        string textPrimary = isLight ? "#1F1A14" : "#FFFFFF";
        // The fill, hover and border colours are reused by the popover rules below, so popovers
        // match the buttons on both palettes.
        string btnFill = isLight ? "#F1F1F4" : "#1A1A1F";
        string btnHover = isLight ? "#E4E4EA" : "#2A2A31";
        // The dark border is a translucent white, so it shows as a faint edge on whatever fill
        // sits under it instead of a fixed grey.
        string btnBorder = isLight ? "#D9DCE0" : "rgba(255,255,255,0.10)";
        // The accent and the dark on-accent text are the same on both palettes; checked buttons
        // and CTAs read identically in light and dark.
        string accent = DiskarooUi.Accent;
        string onAccent = "#0B0716";

        // Doubled braces are literal CSS braces inside the interpolated string; single braces
        // splice in the palette values.
        return $@"
        .collector-pill {{
            background-color: {accent};
            color: {onAccent};
        }}
        .collector-chip {{
            background-color: rgba(255, 59, 48, 0.12);
            border: 1px solid rgba(255, 59, 48, 0.35);
            border-radius: 999px;
            padding: 2px 8px;
        }}
        .collector-chip button {{
            padding: 0 2px;
            min-height: 16px;
            min-width: 16px;
        }}
        .drop-active {{
            background-color: rgba(6, 182, 212, 0.10);
        }}
        .crumb-link {{
            padding: 0 4px;
            min-height: 24px;
        }}
        .crumb-current {{
            font-weight: 700;
        }}
        .filter-chip {{
            border-radius: 999px;
            padding: 2px 12px;
        }}

        /* GTK4 Adwaita-fallback contrast fix (the family's GTK4 contrast root).
           GirCore GTK4 ships NO libadwaita, so any node the app CSS doesn't style
           falls back to the ambient (usually LIGHT) Adwaita theme. The shared sheet
           styles switches / checkbuttons / tabs / entries but NOT plain buttons, so
           segmented ToggleButtons (Treemap/Sunburst/List/Duplicates, Folder/Type, the
           System/Light/Dark theme picker), the sidebar Scan MenuButton, and icon-only
           buttons kept Adwaita's LIGHT button GRADIENT background. The earlier
           pass set a white foreground but no background, so those unchecked buttons
           then read white-on-light — still unreadable (the Scan + header buttons Dana
           re-reported). Fix: give EVERY default button an explicit coal fill + border
           + light foreground (background-image:none kills Adwaita's gradient), so
           nothing inherits the system theme. These rules load at APPLICATION priority
           (600), which beats Adwaita's THEME priority (200) REGARDLESS of selector
           specificity. Mirrors the sibling gtk-dark-chrome.css button block
           (as in asapdf and saycopypaste). Class-selected buttons keep their fills
           via higher class specificity; their :hover / :checked:hover variants are
           re-asserted below because a bare button:hover (0,1,1) would otherwise
           outrank a plain .cta-* / .filter-chip (0,1,0) and clobber it on hover. */
        button, menubutton > button {{
            background-image: none;
            background-color: {btnFill};
            border: 1px solid {btnBorder};
            color: {textPrimary};
        }}
        button image, menubutton > button image {{ color: inherit; }}
        button.flat {{
            background-image: none;
            background-color: transparent;
            border-color: transparent;
        }}
        button:hover, menubutton > button:hover {{
            background-image: none;
            background-color: {btnHover};
            color: {textPrimary};
        }}
        button:checked, button:checked:hover {{
            background-image: none;
            background-color: {accent};
            border-color: {accent};
            color: {onAccent};
        }}
        button:checked image {{ color: inherit; }}
        button.destructive-action, button.destructive-action:hover {{
            background-image: none;
            background-color: {"#FF3B30"};
            border-color: {"#FF3B30"};
            color: #FFFFFF;
        }}

        /* Re-assert the app's accent/danger/ghost CTA classes (used ON buttons) so the
           generic button:hover above can't strip their fill on hover. */
        .cta-loud, .cta-loud:hover, .cta-default, .cta-default:hover {{
            background-image: none;
            background-color: {accent};
            border-color: {accent};
            color: {onAccent};
        }}
        .cta-ghost, .cta-ghost:hover {{
            background-image: none;
            background-color: transparent;
            border: 1px solid {accent};
            color: {accent};
        }}
        .cta-danger {{
            background-image: none;
            background-color: {"#FF3B30"};
            color: #FFFFFF;
            font-weight: 700;
            border-radius: 8px;
            padding: 10px 18px;
        }}
        .cta-danger:hover {{
            background-image: none;
            background-color: {"#FF3B30"};
            color: #FFFFFF;
        }}
        /* The category pills keep their SUBTLE translucent-accent fill, so their text
           must stay the light foreground — don't let button:checked hand them the
           dark on-accent color (which would be unreadable on the translucent fill).
           Declared AFTER button:checked so it wins the equal-specificity tie. */
        .filter-chip:checked, .filter-chip:checked:hover {{
            background-image: none;
            background-color: rgba(6, 182, 212, 0.22);
            color: {textPrimary};
        }}

        popover > contents {{
            background-color: {btnFill};
            color: {textPrimary};
            border: 1px solid {btnBorder};
            border-radius: 8px;
        }}
        popover modelbutton {{ color: {textPrimary}; }}
        popover modelbutton:hover {{ background-color: {accent}; color: {onAccent}; }}
    ";
    }
}
