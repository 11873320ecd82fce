using Gtk;

namespace Markdly.Gtk;

/// <summary>
/// Applies Markdly's appearance-driven chrome. The visual
/// identity is colours + status styles only — per
/// <c>Docs/DesignSystem/FAMILY_UI_CHROME_PORTING_REFERENCE.md</c> (no gradients,
/// no decorative lifts). Two layers, both family-canonical, installed on the
/// default display at <c>Application.Instance</c> priority (600/599/601 — just
/// above the opt-in 400/399 offer-card layers):
/// <c>TaldaTo.Gtk.GtkUi.BuildAppCss</c> maps the app → in-family accent
/// (<c>Lanvabex.design.json</c> markdly.accent #268559) so every stock widget
/// repaints without enumerating selectors, and
/// <c>Assets/gtk-chrome.css</c> (@define-color + the shared rules) supplies the
/// window chrome. Markdly-SPECIFIC rules stay here: editor/preview panes (the
/// preview is its own web shell, untouched), outline panel, status footer, and
/// the ⋯ menu item rows. The find-bar pill buttons are Markdly-specific but use
/// the family vocabulary (group 2B): quiet near-zero-gesture buttons on a
/// transparent toggle field, and an accent fill that appears when it has meaning.
/// </summary>
internal static class MarkdlyChromeTheme
{
  /// <summary>
  /// One provider per layer, created on first Apply and reloaded in place afterwards, so switching
  /// appearance never stacks a second sheet on the display.
  /// </summary>
  static CssProvider? _appProvider;
  static CssProvider? _chromeProvider;
  static CssProvider? _trialBannerProvider;
  /// <summary>
  /// Null until the first successful Apply, so the first call always installs, whatever appearance
  /// it asks for.
  /// </summary>
  static bool? _appliedLight;

  /// <summary>
  /// Whether a persisted <c>Appearance</c> string names Light. Exposed so
  /// callers share THIS comparison; a local copy elsewhere compared against
  /// "Dark" and read every non-Light value (System included) as Dark.
  /// </summary>
  public static bool IsLight(string? mode)
    => string.Equals(mode, "Light", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Safe to call repeatedly with the same appearance; only a change of appearance, or a chrome
  /// sheet that has never been installed, does any work.
  /// </summary>
  public static void Apply(bool isLight = false)
  {
    // Keyed on both the last appearance and the chrome provider, so a call that failed before the
    // chrome sheet was installed is retried on the next call.
    if (_appliedLight == isLight && _chromeProvider is not null)
    {
      return;
    }

    try
    {
      var display = Gdk.Display.GetDefault();
      // With no default display there is nothing to attach providers to; the state stays unapplied
      // so a later call can try again.
      if (display is null)
      {
        return;
      }

      var appCss = TalviDex.GtkUi.BuildAppCss(
        TaldaTo.Offer.OfferTheme.For("markdly"), isLight);
      // Priority 600 puts the accent mapping above the 599 chrome sheet, so on equal selectors the
      // app accent wins over the shared rules.
      InstallOrReload(display, ref _appProvider, appCss, priority: 600);

      var css = BuildCss(isLight);
      // 599 sits one below the app layer but above a user stylesheet at 400, so these
      // @define-color names resolve before a user file can redefine them.
      InstallOrReload(display, ref _chromeProvider, css, priority: 599);

      // The 24-hour trial banner's text colour lives at APPLICATION + 1
      // (BuildTrialBannerTextCss has the why). Installed here because this is the
      // one sheet every smoke build and the real app both load.
      InstallOrReload(display, ref _trialBannerProvider, BuildTrialBannerTextCss(), priority: 601);

      // Native titlebar controls: dark variant only while Dark.
      TalviDex.GtkUi.ApplyWindowScheme(prefersDark: !isLight);
      // Recorded only after every layer and the window scheme have been applied; an exception
      // earlier leaves the previous value, so the next call retries in full.
      _appliedLight = isLight;
    }
    catch
    {
      // A theme failure never takes down the main window.
    }
  }

  /// <summary>
  /// The first call for a slot creates the provider and registers it with the display; later calls
  /// reload the same provider, so the slot owns exactly one registration at one priority.
  /// </summary>
  static void InstallOrReload(Gdk.Display display, ref CssProvider? slot, string css, uint priority)
  {
    // The length passed is in UTF-8 bytes, not chars: the sheet holds non-ASCII such as ✕ and ⋯ in
    // comments, so css.Length would come out short and cut the data.
    var byteLength = System.Text.Encoding.UTF8.GetByteCount(css);
    if (slot is null)
    {
      var provider = CssProvider.New();
      provider.LoadFromData(css, byteLength);
      StyleContext.AddProviderForDisplay(display, provider, priority);
      slot = provider;
    }
    else
    {
      // The priority argument is ignored on reload; a slot keeps the priority it was first
      // registered with.
      slot.LoadFromData(css, byteLength);
    }
  }

  internal static string BuildCss(bool isLight)
  {
    // Preallocated for the token block, the embedded canonical sheet and the Markdly rules, so the
    // builder rarely grows.
    var css = new System.Text.StringBuilder(40000);

    // Token block (@define-color) — apply-flippable tokens first; the shared
    // rules append below. The canonical family token values are the
    // single-source constant TalviDex.GtkUi.CanonicalTokens (no local
    // second spelling). These four must agree with the APPLICATION-1
    // sheet's own table — the same two-spot duplication the web harness's
    // SyncTokenColours test guards (DesignTokens.CanonicalCss vs
    // gtk-chrome.css); the row is shape-specific (@define-color) so it stays
    // here (add a companion App.Gtk check if the pair ever drifts).
    if (isLight)
    {
      // Light values for the five tokens that flip with appearance; they must keep the same names
      // as the dark branch, since the shared rules reference both.
      css.AppendLine("@define-color canvas rgb(250,250,250);");
      css.AppendLine("@define-color surface rgb(241,241,244);");
      css.AppendLine("@define-color text rgb(31,26,20);");
      css.AppendLine("@define-color muted rgb(107,107,112);");
      css.AppendLine("@define-color border rgb(217,220,224);");
    }
    else
    {
      // Dark muted and border are white at partial alpha, so they blend over whatever surface lies
      // beneath instead of holding a fixed grey.
      css.AppendLine("@define-color canvas rgb(24,24,27);");
      css.AppendLine("@define-color surface rgb(31,31,36);");
      css.AppendLine("@define-color text rgb(255,255,255);");
      css.AppendLine("@define-color muted rgba(255,255,255,0.68);");
      css.AppendLine("@define-color border rgba(255,255,255,0.14);");
    }

    // Accent and its foreground stay the same in both appearances; only the readable accent text
    // (accenttext) flips.
    css.AppendLine("@define-color accent rgb(38,133,89);");
    css.AppendLine("@define-color onaccent rgb(255,255,255);");

    // The rest of the family vocabulary as @define-color, EXACTLY as an
    // APPLICATION-priority copy of the sheet would define it, for one job: a
    // USER stylesheet at ~/.config/gtk-4.0/gtk.css is APPLICATION priority 400
    // and otherwise wins EVERY var(--x) reference in the shared rules
    // (FAMILY_UI_CHROME_PORTING_REFERENCE §2026-06-18). An app that ships its
    // MoneySurfacePresentation locally can still show the renderer its own pane
    // fills through the BraveUiService contract (DetailBackgroundHex);
    // what has no contract path is the chrome vocabulary — buttons, strips,
    // rows, separators, inputs. APPLICATION-1 registration puts the
    // app-priority copies of these names above the user file (§"If a hand-
    // rolled ~/.config/gtk-4.0/gtk.css ships its own @define-color names"), so
    // the sheet's APPLICATION rules resolve inside it too. accenttext and
    // starcolor differ per appearance (readable-on-bar green + legible gold);
    // the canvases mirror canvas/surface, which is what the family paints
    // them. PARITY: the two tables would live as string constants on
    // TalviDex.GtkUi beside CanonicalTokens; this convention predates
    // it and that extraction is a family call, not App.Gtk's (verified: the
    // single-source token change touched none of this file's chrome table).
    if (isLight)
    {
      // Every token defined here needs a matching name in the dark branch, or rules that use it
      // fail to resolve in one appearance.
      css.AppendLine("@define-color accenttext #1E6B47;");
      css.AppendLine("@define-color starcolor #7A5E00;");
      css.AppendLine("@define-color outlinebg #F1F1F4;");
      css.AppendLine("@define-color workspacebg #EEEEF1;");
      // Light's nudge: a flat 25%-black wash crushes the green accentText /
      // muted rows (~2.2-3.2:1 vs the canonical 4.5:1), so light barely
      // darkens — a faint token so an accentText row STAYS ≥4.5:1 (solid
      // accentText #1E6B47 over 6% black is 4.66:1; 10% drops to 4.4:1
      // ✗). Resting rows get no tokenised highlight; keyboard focus still
      // shows via the native focus ring, and hover reads via the cursor.
      // ACCEPTED GAP (family call): resting-row hover has NO readable
      // highlight on this shipped light UI — the dark side's ~13% lightening
      // tint dies on the near-white canvases exactly as light's 4.5%-black
      // substitute would tighten on the green text (18th-hour verification:
      // a 4.7-6.5% black sweep could not clear the row-text + hover gates on
      // every light surface). Do NOT darken further; the readable
      // hover-highlight value for light is a METADATA.json proposal
      // for a later family pick.
      css.AppendLine("@define-color wshover rgba(0,0,0,0.06);");
      // Light status, find and editor tokens are fixed hex values rather than alpha washes, so
      // they read the same over any parent surface.
      css.AppendLine("@define-color statusbg #ECECEF;");
      css.AppendLine("@define-color findbg #E4E4E8;");
      css.AppendLine("@define-color findborder #C7C7CE;");
      css.AppendLine("@define-color findentrybg #FFFFFF;");
      css.AppendLine("@define-color findentryfg #1F1A14;");
      css.AppendLine("@define-color findbtnfg #52525B;");
      css.AppendLine("@define-color findbtnhovbg #D4D4DA;");
      css.AppendLine("@define-color findtogglefg #52525B;");
      css.AppendLine("@define-color findcountfg #52525B;");
      css.AppendLine("@define-color editorbg #FFFFFF;");
      css.AppendLine("@define-color editorfg #1F1A14;");
      css.AppendLine("@define-color previewbg #FFFFFF;");
      // Document tab strip: a hover/resting wash per appearance, same
      // reasoning as wshover above — a flat 25%-black wash on a near-white tab
      // strip would crush the muted title text, so light lifts barely at all.
      css.AppendLine("@define-color tabstripbg #F1F1F4;");
      // The active tab is pure white against the F1F1F4 strip, so the front tab reads as raised.
      css.AppendLine("@define-color tabactivebg #FFFFFF;");
      css.AppendLine("@define-color tabhover rgba(0,0,0,0.06);");
    }
    else
    {
      // Dark accenttext is a brighter green than the light #1E6B47, so accent text stays readable
      // on the near-black bars.
      css.AppendLine("@define-color accenttext #4CC38A;");
      css.AppendLine("@define-color starcolor #E4B106;");
      css.AppendLine("@define-color outlinebg #18181B;");
      css.AppendLine("@define-color workspacebg #161619;");
      // In dark the workspace hover is a 25% black wash, which darkens the row; the rule comment
      // below gives the contrast reasons.
      css.AppendLine("@define-color wshover rgba(0,0,0,0.25);");
      css.AppendLine("@define-color statusbg #121214;");
      css.AppendLine("@define-color findbg #27272A;");
      css.AppendLine("@define-color findborder #3F3F46;");
      css.AppendLine("@define-color findentrybg #18181B;");
      css.AppendLine("@define-color findentryfg #FAFAFA;");
      css.AppendLine("@define-color findbtnfg #D4D4D8;");
      css.AppendLine("@define-color findbtnhovbg #3F3F46;");
      css.AppendLine("@define-color findtogglefg #A1A1AA;");
      css.AppendLine("@define-color findcountfg rgba(255,255,255,0.68);");
      css.AppendLine("@define-color editorbg #1F1F23;");
      css.AppendLine("@define-color editorfg #FAFAFA;");
      css.AppendLine("@define-color previewbg #18181B;");
      css.AppendLine("@define-color tabstripbg #161619;");
      css.AppendLine("@define-color tabactivebg #1F1F24;");
      // Dark tab hover lightens at 7% white, the reverse of the workspace rows, because the tab
      // strip holds no green or gold text to protect.
      css.AppendLine("@define-color tabhover rgba(255,255,255,0.07);");
    }
    // The tokens must precede the canonical sheet and the rules below, since @define-color names
    // have to be defined before a rule references them.
    css.AppendLine();

    // If the embedded sheet is missing or unreadable this appends an empty string: the tokens and
    // Markdly rules still load, only the shared rules are lost.
    css.AppendLine(ReadCanonicalCss());
    css.AppendLine();

    css.AppendLine("""

        /* Links: the brand accent is only ~4:1 on near-black; use the appearance's
           readable green (@accenttext: brighter on coal, darker on light). */
        button.link,
        button.link:link,
        button.link:visited,
        button.link label,
        label.link > link,
        label > link:link,
        label > link:visited,
        label > link:hover,
        button.link:hover,
        button.link:hover label {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @accenttext;
        }

        /* Destructive actions stay a solid red fill (family pattern) — the
           canonical sheet's accent substitution would paint Remove / Sign out
           Markdly green. Fill is #D32F2F rather than the family token #FF3B30:
           white text on #FF3B30 is only 3.55:1, and these are default-size
           labels; #D32F2F keeps the solid-red identity at 5.0:1. */
        button.destructive-action {
          background-color: #D32F2F;
          background-image: none;
          border-color: #D32F2F;
          color: #FFFFFF;
          font-weight: 700;
        }
        button.destructive-action:hover {
          background-color: #B71C1C;
          border-color: #B71C1C;
          color: #FFFFFF;
        }

        /* Accent-filled CTA used by the snippet editor's Save (defined nowhere
           else) — mirrors BuildAppCss .cta-default. */
        button.cta-primary, .cta-primary {
          background-color: @accent;
          background-image: none;
          border-color: @accent;
          color: @onaccent;
          font-weight: 600;
          border-radius: 8px;
        }
        button.cta-primary:disabled, button.destructive-action:disabled {
          opacity: 0.55;
        }

        /* Accent flat/toggle buttons (outline + workspace toolbar toggles).
           Accent TEXT uses @accenttext (readable on each appearance's bar). */
        button.accent {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @accenttext;
        }

        /* Flat MenuButtons (⋯ More, Settings, appearance): .flat sits on the
           OUTER menubutton node while the clickable node is an inner
           button.toggle, which the bare canonical button rule would box in a
           surface fill. Keep them flat. */
        menubutton.flat > button.toggle {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @text;
        }
        menubutton.flat > button.toggle:hover,
        menubutton.flat > button.toggle:checked {
          background-color: @border;
          color: @text;
        }

        /* Find bar (the old per-widget descendant rules never applied).
           GTK4 ToggleButton's node is button.toggle, hence .frtoggle pairing. */
        .find-bar {
          background-color: @findbg;
          border: 1px solid @findborder;
          border-radius: 8px;
        }
        .find-bar entry {
          background-color: @findentrybg;
          color: @findentryfg;
          border: 1px solid @findborder;
          border-radius: 6px;
        }
        .find-bar button.frbar {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @findbtnfg;
          border-radius: 6px;
        }
        .find-bar button.frbar:hover { background-color: @findbtnhovbg; color: @text; }
        .find-bar button.toggle.frtoggle {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @findtogglefg;
          border-radius: 6px;
        }
        .find-bar button.toggle.frtoggle:checked {
          background-color: @accent;
          color: @onaccent;
        }
        .find-bar label.frcount { color: @findcountfg; }

        /* Editor + preview CONTENT canvases. These now FLIP with the appearance:
           light mode used to re-theme only the chrome AROUND them, which
           left a black slab framed by a light window, the single most visible
           thing wrong with Light mode. Both halves of the content had to follow
           for that to work: the source editor's syntax palette gets a light-tuned
           variant (MarkdownColorizer) and the preview shell gets a light variant
           of its stylesheet (MarkdownRenderer), so nothing renders near-white text
           on a white surface. The textview rule out-specifies the canonical
           `textview.view` @surface rule. The caret is pinned to the text colour so
           it stays visible on a light canvas; the selection is the family accent
           fill from the canonical sheet and needs no per-appearance value. */
        .md-editor-panel { background-color: @editorbg; border-radius: 8px; }
        textview.md-editor,
        textview.view.md-editor,
        textview.md-editor > text,
        textview.view.md-editor > text {
          background-color: @editorbg;
          color: @editorfg;
          caret-color: @editorfg;
          -gtk-secondary-caret-color: @editorfg;
        }
        .md-preview-panel { background-color: @previewbg; border-radius: 8px; }

        /* Editor-shell chrome that DOES flip: outline sidebar + status footer. */
        .md-outline-panel { background-color: @outlinebg; border-radius: 8px; }
        .md-status-row { background-color: @statusbg; }
        .md-status-row label.muted { color: @muted; }
        .md-status-row label.accent {
          color: @accenttext;
          font-family: 'JetBrains Mono', monospace;
        }

        /* AI Workspace sidebar. Accent TEXT again uses @accenttext. */
        .md-workspace { background-color: @workspacebg; }
        .md-workspace label.ws-header { font-size: 10px; font-weight: 700; color: @muted; }
        .md-workspace label.ws-section { font-size: 10px; font-weight: 700; color: @muted; }
        .md-workspace label.accent { color: @accenttext; }
        .md-workspace .ws-agent { font-weight: 700; color: @accenttext; }
        .md-workspace .ws-open { background-color: rgba(38,133,89,0.18); border-radius: 5px; }
        .md-workspace .ws-star { color: @starcolor; }
        /* Workspace hover/active/selected states use @wshover instead of the
           canonical white-alpha wash or accent fill. On coal it DARKENS (the gold
           star over an accent :active fill is 2.3:1, and green/gold over a lightened
           row drop to 3.1-4.2:1, while darkening lifts every resting foreground); on
           LIGHT it darkens only slightly (a full 25% black would crush green/muted
           row text to ~2.2-3.2:1 — @wshover keeps the resting green ≥4.5:1). */
        .md-workspace button:hover,
        .md-workspace button:active,
        .md-workspace list > row:hover,
        .md-workspace list > row:selected,
        .md-workspace listview > row:hover,
        .md-workspace listview > row:selected {
          background-color: @wshover;
          background-image: none;
        }

        /* Settings account card (accent-filled). Foregrounds are FULL white —
           pure white on the #268559 fill is 4.58:1, and even 95%-white already
           drops below 4.5:1, so the old #FAFAFA / 85%-white values are out;
           hierarchy comes from size and placement instead. Works in both
           appearances (green fill + white text). */
        .md-accent-card { background-color: @accent; border-radius: 8px; }
        .md-accent-card label { color: #FFFFFF; }
        .md-accent-card label.md-accent-sub { color: #FFFFFF; }
        .md-accent-card button {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: #FFFFFF;
        }
        /* Hover DARKENS the green (a white-alpha wash would lift the composite
           to ~3.6:1 under the white label; darkening raises it to ~6.5:1). */
        .md-accent-card button:hover {
          background-color: rgba(0,0,0,0.20);
          color: #FFFFFF;
        }

        /* 24-hour trial banner: the running trial's line is a header band of
           its own across the top of the window, not one more item among the editing
           controls. Accent fill, meant to read with FULL white foregrounds (the same
           4.58:1 pairing as the account card) in both appearances — but the text
           colour itself is NOT set here. The See offers button's green comes from a
           provider on the button node itself, invisible to its own child label (see
           the class remarks), so that label falls through to whichever rule wins for
           a bare 'label' here. The countdown label is worse: it carries the shared
           library's own '.muted' class, a real APPLICATION-priority rule this
           APPLICATION-1 sheet can never outrank regardless of selector (the fault
           was exactly this: the countdown rendered in muted ink, 1.16:1 on this fill).
           BuildTrialBannerTextCss() carries the winning white for both, at
           APPLICATION + 1. */
        .md-trial-banner {
          background-color: @accent;
          border-bottom: 1px solid @border;
        }
        .md-trial-banner label.status { font-weight: 600; }
        .md-trial-banner button {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          min-height: 22px;
          padding: 0 8px;
          border-radius: 5px;
        }
        .md-trial-banner button label { text-decoration: underline; }
        .md-trial-banner button:hover { background-color: rgba(0,0,0,0.20); }

        /* Document tab strip. These rules HAVE to live here: the strip
           declared them on its own widget provider, which GTK consults for the
           strip node alone, so no tab ever saw the padding or the active
           underline — the tabs rendered as a run of bare words with no edges,
           and the ✕ was revealed on hover, which resized a tab under the
           pointer. The band is a surface of its own with a hairline under it, a
           tab is a padded sheet with rounded top corners, and the tab in front
           is raised off the band with the accent underline the Mac uses. */
        .md-tabstrip {
          background-color: @tabstripbg;
          border-bottom: 1px solid @border;
        }
        .md-tab {
          padding: 5px 10px;
          min-height: 24px;
          border-bottom: 2px solid transparent;
          border-radius: 7px 7px 0 0;
        }
        .md-tab.hovered { background-color: @tabhover; }
        .md-tab.active {
          background-color: @tabactivebg;
          border-bottom: 2px solid @accent;
        }
        .md-tab.active label { font-weight: 600; }
        /* The ✕ on every tab: quiet at rest (it is on background tabs too), a
           filled target under the pointer so it never reads as decoration. */
        .md-tab button.md-tab-close,
        .md-tabstrip button.md-tab-new {
          background-color: transparent;
          background-image: none;
          border-color: transparent;
          color: @muted;
          min-width: 20px;
          min-height: 20px;
          padding: 0 2px;
          border-radius: 5px;
        }
        .md-tab button.md-tab-close:hover,
        .md-tabstrip button.md-tab-new:hover {
          background-color: @border;
          color: @text;
        }
        .md-tabstrip button.md-tab-new { margin-left: 4px; }
        /* The hairline between two tabs (the canonical sheet already paints every
           separator @border; the strip's own margins keep this one short). */
        .md-tabstrip separator.md-tab-sep {
          background-color: @border;
          min-width: 1px;
        }
        /* The inline rename field, sized so opening it barely moves the tab. */
        .md-tab entry.md-tab-entry {
          min-height: 22px;
          padding: 0 6px;
          border-radius: 5px;
        }
        """);

    // Beyond the app-wide 8px button radius (the shared rules' border-radius
    // rides at each button's base priority, so these per-display rules beat it
    // regardless of load order). The chip radii live here by design: they are
    // the invitation cue — a calm muted pill that mirrors the Mac's chip shape
    // without painting a domain-icon badge. (The Settings nav tags were retired
    // in group 2B along with their MarkdlyNavList rows: a domain badge inside a
    // nav row is a menu wearing an invitation's clothes.)
    foreach (var (name, radius) in new[]
    {
      ("md-cloud-button", 6.0),
      ("md-bold-button", 6.0),
      ("md-view-mode-button", 6.0),
    })
    {
      // Formatted with the invariant culture so a locale with a comma decimal separator cannot
      // write "6,0px", which CSS would reject.
      var r = radius.ToString(System.Globalization.CultureInfo.InvariantCulture);
      // Written twice: the linked-box selector is more specific and holds the same radius for
      // buttons joined in a linked row.
      css.AppendLine($"button.{name} {{ border-radius: {r}px; }}");
      css.AppendLine($"box.linked > button.{name} {{ border-radius: {r}px; }}");
    }

    // The view-mode toggle's labels ("Source" / "Preview") are the longest in
    // the row; the canonical 8px button floor squeezes them. Give JUST this
    // button a little more horizontal room — padding only, its height still
    // tracks the row so the join seams stay perfectly even. Qualified with
    // here(intentionally): no other button in the row carries this name.
    css.AppendLine(
      "box.linked > button.md-view-mode-button { padding-left: 12px; padding-right: 12px; }");

    // The returned sheet is loaded whole at priority 599 by Apply and is also exposed internally
    // for tests.
    return css.ToString();
  }

  /// <summary>
  /// Text-colour rule for the 24-hour trial banner, at APPLICATION + 1 (installed
  /// by <see cref="Apply"/>).
  /// Three things fight for a label inside the banner, and only priority decides:
  /// the See offers button's green invitation paint (an APPLICATION provider on
  /// GtkButton's OWN node, which its own child label never sees), the shared
  /// library's '.muted' countdown class (an APPLICATION rule this APPLICATION + 1
  /// beats), and the fill contrast where the tie does hold. Kept out of
  /// <see cref="BuildCss"/>'s string so App.Gtk.Tests can load this sheet into a
  /// display the same way the family library's GtkUiContrastTests do.
  /// </summary>
  internal static string BuildTrialBannerTextCss() =>
    ".md-trial-banner label { color: #FFFFFF; }";

  /// <summary>
  /// Reads the embedded shared sheet; any failure returns an empty string, so building the theme
  /// never throws from here.
  /// </summary>
  static string ReadCanonicalCss()
  {
    try
    {
      using var stream = System.Reflection.Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("Markdly.Assets.gtk-chrome.css");
      // A null stream means no resource by that name exists in this assembly, typically a resource
      // name that no longer matches.
      if (stream is null)
      {
        return string.Empty;
      }
      // Decoded as UTF-8 to match the byte count InstallOrReload later computes from the same
      // text.
      using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
      return reader.ReadToEnd();
    }
    catch
    {
      // Any read error returns an empty sheet, matching the missing-resource case.
      return string.Empty;
    }
  }
}
