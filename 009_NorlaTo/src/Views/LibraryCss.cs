/*
 * Keeps one stylesheet for the library views and hands it to GtkUi.ApplyCssToDisplay at most once.
 * Widgets then only need the matching style classes, such as psly-item-menu, cta-destructive or
 * psly-toast, to take on the look. Views call EnsureInstalled before or while building those
 * widgets, and every call after the first does nothing. The Destructive constant exposes the same
 * red that the stylesheet uses, for code that colors things outside CSS.
 */
using TalviDex;

namespace NorlaTo.Views;

internal static class LibraryCss
{
    /// <summary>
    /// Set by the first EnsureInstalled call and never cleared, so the stylesheet is applied a
    /// single time however many views ask for it.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Same hex value as the cta-destructive button background in the stylesheet, so changing one
    /// without the other makes them differ. The darker hover shade is written only in the CSS.
    /// </summary>
    public const string Destructive = "#D32F2F";

    /// <summary>
    /// Call this before showing any widget that relies on these style classes. Later calls return
    /// at once.
    /// </summary>
    public static void EnsureInstalled()
    {
        if (_installed) return;
        // The flag is set before the apply call, so if that call throws, later calls will not try
        // again.
        _installed = true;
        // Each rule pairs a widget node name with a style class, so it affects only widgets
        // carrying that class. The popover rule using * with color: inherit makes every descendant
        // take the light text set on the contents node instead of the theme's default.
        GtkUi.ApplyCssToDisplay(@"
        /* Item menu (right-click on a library item). Opaque coal surface, light
           text: an unthemed popover is light Adwaita on a dark app. */
        popover.psly-item-menu > contents {
            background-color: #1F1F25;
            color: #F3F4F6;
            border: 1px solid rgba(255,255,255,0.10);
            border-radius: 10px;
            padding: 6px;
            box-shadow: 0 10px 30px rgba(0,0,0,0.50);
        }
        popover.psly-item-menu * { color: inherit; }
        popover.psly-item-menu modelbutton {
            background-image: none;
            background-color: transparent;
            border-radius: 6px;
            padding: 6px 12px;
            min-height: 0;
        }
        popover.psly-item-menu modelbutton:hover,
        popover.psly-item-menu modelbutton:focus-visible,
        popover.psly-item-menu modelbutton:selected {
            background-color: rgba(255,255,255,0.09);
        }
        popover.psly-item-menu modelbutton:disabled { color: rgba(255,255,255,0.38); }
        popover.psly-item-menu separator {
            background-color: rgba(255,255,255,0.10);
            min-height: 1px;
            margin: 4px 6px;
        }
        popover.psly-item-menu .title {
            color: rgba(255,255,255,0.62);
            font-size: 11px;
            padding: 4px 12px 0 12px;
        }

        /* A switch that only works once another is on (Send captures to your phone). */
        switch.psly-dependent:disabled { opacity: 0.4; }

        /* Dialog buttons. */
        button.cta-destructive {
            background-image: none;
            background-color: #D32F2F;
            color: #FFFFFF;
            font-weight: 700;
            border: none;
            border-radius: 8px;
            padding: 8px 16px;
        }
        button.cta-destructive:hover { background-color: #B71C1C; }
        button.cta-destructive label { color: inherit; }
        button.cta-primary label, button.cta-secondary label { color: inherit; }

        /* In-window toast. */
        label.psly-toast {
            background-color: rgba(32,32,38,0.97);
            color: #FFFFFF;
            border: 1px solid rgba(255,255,255,0.14);
            border-radius: 18px;
            padding: 8px 16px;
            box-shadow: 0 8px 24px rgba(0,0,0,0.45);
            font-weight: 600;
        }

        /* A failed load over rows that are still shown (never an empty library). */
        box.psly-banner {
            background-color: rgba(255,107,107,0.12);
            border: 1px solid rgba(255,107,107,0.40);
            border-radius: 10px;
            padding: 10px 12px;
        }

        /* Shared links list rows. */
        box.psly-link-row {
            background-color: #18181D;
            border: 1px solid rgba(255,255,255,0.08);
            border-radius: 10px;
            padding: 10px 12px;
        }
        label.psly-link-url { font-family: monospace; font-size: 12px; }
        /* The account's Shared links: each row leads with its screenshot. */
        .psly-link-thumb {
            background-color: #0F0F12;
            border: 1px solid rgba(255,255,255,0.08);
            border-radius: 6px;
        }
        label.psly-link-name { font-weight: 600; }

        /* Capture preview: the card in the corner (its window is see-through). */
        window.psly-preview { background-color: transparent; }
        box.psly-preview-card {
            background-color: rgba(24,24,27,0.94);
            border: 1px solid rgba(255,255,255,0.12);
            border-radius: 10px;
            padding: 8px;
            box-shadow: 0 8px 24px rgba(0,0,0,0.50);
        }
        box.psly-preview-card label { color: #F3F4F6; font-size: 11px; }
        box.psly-preview-card label.psly-preview-hint { color: rgba(255,255,255,0.62); font-size: 10px; }
        ");
    }
}
