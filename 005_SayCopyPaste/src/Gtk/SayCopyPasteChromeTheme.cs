namespace SayCopyPaste.Gtk;

using System.Reflection;
using System.Text;
using Gdk;
using global::Gtk;

/// <summary>
/// SayCopyPaste's GTK4 chrome - parity with the macOS/Windows apps via the shared
/// canonical gtk-chrome.css, plus a small brand layer for the widget rules the
/// canonical sheet does not cover.
/// </summary>
internal static class SayCopyPasteChromeTheme
{
    // CSS class the onboarding chooser views add so the brand sheet can shape their doors.
    public const string ChooserViewClass = "scp-chooser";

    private static CssProvider? _standardProvider, _brandProvider;

    /// <summary>Idempotent - installed once per display; call before building any UI.</summary>
    public static void Apply()
    {
        // Only the standard provider is checked. Once it is set, later calls return without
        // stacking a second pair of providers on the display. If a call fails before the
        // assignment, it stays null and the next call tries again.
        if (_standardProvider is not null) return;
        try
        {
            var display = Display.GetDefault();
            // With no default display yet, nothing is installed and a later call can retry. This
            // is why Apply must run after GTK has opened a display but before any widget is built.
            if (display is null) return;
            // The full canonical chrome at 600, the per-app brand overrides above it at 601.
            _standardProvider = InstallProvider(display, BuildStandardWidgetCss(), 600);
            // The brand layer sits one step above the canonical sheet. When both match a widget
            // with equal specificity, the brand rule wins. 600 is GTK's application priority, so a
            // user stylesheet at the higher user priority still overrides both.
            _brandProvider = InstallProvider(display, BuildBrandCss(), 601);
        }
        catch
        {
            // Styling is best-effort; never let it break activation.
        }
    }

    private static CssProvider InstallProvider(Display display, string css, uint priority)
    {
        var provider = CssProvider.New();
        // The length passed is the UTF-8 byte count, not the string's char count. Non-ASCII text,
        // such as the dash in the status-color comment, would otherwise be measured short.
        provider.LoadFromData(css, Encoding.UTF8.GetByteCount(css));
        StyleContext.AddProviderForDisplay(display, provider, priority);
        return provider;
    }

    // Canonical palette (the canvas/surface/text/accent tokens).
    private static string BuildPalette()
    {
        var sb = new StringBuilder(512);
        // The palette is written into both sheets so each provider carries its own color
        // definitions. The brand sheet's @muted, @accent and @onaccent do not depend on the
        // canonical sheet having loaded.
        sb.AppendLine("@define-color canvas rgb(24,24,27);");
        sb.AppendLine("@define-color surface rgb(31,31,36);");
        sb.AppendLine("@define-color text rgb(255,255,255);");
        sb.AppendLine("@define-color muted rgba(255,255,255,0.68);");
        sb.AppendLine("@define-color border rgba(255,255,255,0.14);");
        sb.AppendLine("@define-color accent rgb(14,165,233);");
        sb.AppendLine("@define-color onaccent rgb(255,255,255);");
        return sb.ToString();
    }

    /// <summary>Full canonical chrome + the palette.</summary>
    private static string BuildStandardWidgetCss()
    {
        // The capacity is only a starting size for the embedded sheet; the builder grows if the
        // resource is larger.
        var sb = new StringBuilder(40000);
        sb.AppendLine(BuildPalette());
        sb.AppendLine();
        // A missing or unreadable resource yields an empty string. The standard provider then
        // holds only the palette, and the brand layer still loads on top.
        sb.AppendLine(ReadCanonicalCss());
        return sb.ToString();
    }

    /// <summary>
    /// The widget vocabulary the canonical sheet does not cover (muted/accent
    /// labels, accent flat-and-CTA buttons, the chooser doors and the status colors).
    /// </summary>
    private static string BuildBrandCss()
    {
        var sb = new StringBuilder(4000);
        sb.AppendLine(BuildPalette());
        sb.AppendLine();
        // Worked door height: 26px content plus 10px top and 10px bottom padding plus a 1px border
        // on each side gives 26 + 20 + 2 = 48px.
        sb.AppendLine(@"
        /* Muted secondary/help text (BuildAppCss .muted). */
        .muted, label.muted { color: @muted; }

        /* Accent text + accent flat/link buttons (BuildAppCss .accent). */
        .accent, label.accent { color: @accent; }
        button.accent {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @accent;
        }

        /* Accent-filled and ghost CTAs (BuildAppCss .cta-loud/.cta-default/.cta-ghost). */
        button.cta-loud, button.cta-default, .cta-loud, .cta-default {
          background-color: @accent;
          background-image: none;
          color: @onaccent;
          border-color: @accent;
        }
        button.cta-ghost, .cta-ghost {
          background-color: transparent;
          background-image: none;
          color: @accent;
          border: 1px solid @accent;
        }

        /* Onboarding chooser doors: the filled and outlined doors share the
           Windows/Mac door shape, a 13px corner, a 48px-tall button and bold text, so
           they read as a matched pair. min-height is the content box; the shared 10px
           vertical padding and the 1px border make up the rest. The tag rides inside
           the outlined door in the shared chooser itself; this only shapes the doors. */
        .scp-chooser button.cta-loud, .scp-chooser button.cta-ghost {
          min-height: 26px;
          border-radius: 13px;
          font-weight: 700;
        }

        /* Status colors (BuildAppCss .error-text/.ok-text) — e.g. the onboarding mic badge. */
        .error-text, label.error-text { color: #FF3B30; }
        .ok-text, label.ok-text { color: #34C759; }
        ");
        return sb.ToString();
    }

    /// <summary>
    /// The shared canonical chrome, read from the app's own embedded resource.
    /// </summary>
    private static string ReadCanonicalCss()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("SayCopyPaste.Assets.gtk-chrome.css");
            // The name must match the resource's embedded logical name exactly. A mismatch returns
            // null, and the canonical chrome is dropped without any error.
            if (stream is null) return string.Empty;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            // Any read failure degrades to the palette-only standard sheet rather than throwing
            // into Apply.
            return string.Empty;
        }
    }
}
