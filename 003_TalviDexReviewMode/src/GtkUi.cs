using System;
using System.IO;
using System.Reflection;
using System.Text;
using GObject;
using Gtk;
using SkiaSharp;
using TaldaTo.Offer;

namespace TalviDex;

/// <summary>
/// The small GTK helpers every screen of the family builds with: boxes, CSS, rows, textures and
/// Skia colours.
/// </summary>
public static class GtkUi
{
    /// <summary>GTK_STYLE_PROVIDER_PRIORITY_APPLICATION.</summary>
    private const uint ApplicationPriority = 600;

    /// <summary>Passed to a native base constructor (<c>: base(GtkUi.NoArgs)</c>).</summary>
    public static readonly ConstructArgument[] NoArgs = Array.Empty<ConstructArgument>();

    /// <summary>True once a light app theme or light window scheme has been applied.</summary>
    public static bool IsLightSurface { get; private set; }

    [ThreadStatic] private static bool settingSwitch;

    public static Box Box(Orientation orientation, int spacing = 0) => Gtk.Box.New(orientation, spacing);

    /// <summary>Gives a Box subclass built with <see cref="NoArgs"/> its orientation and spacing.</summary>
    public static void ConfigureBox(Box box, Orientation orientation, int spacing = 0)
    {
        box.SetOrientation(orientation);
        box.SetSpacing(spacing);
    }

    /// <summary>Styles one widget with its own provider.</summary>
    public static void AddInlineCss(Widget widget, string css, uint priority = ApplicationPriority)
    {
        var provider = CssProvider.New();
        provider.LoadFromData(css, Encoding.UTF8.GetByteCount(css));
        widget.GetStyleContext().AddProvider(provider, priority);
    }

    /// <summary>Loads a sheet for every widget on the default display.</summary>
    public static void ApplyCssToDisplay(string css)
    {
        var display = Gdk.Display.GetDefault();
        if (display is null) return;
        var provider = CssProvider.New();
        provider.LoadFromData(css, Encoding.UTF8.GetByteCount(css));
        StyleContext.AddProviderForDisplay(display, provider, ApplicationPriority);
    }

    /// <summary>Pins GTK's prefer-dark setting, so native popups follow the app's appearance.</summary>
    public static void ApplyWindowScheme(bool prefersDark)
    {
        IsLightSurface = !prefersDark;
        var settings = Gtk.Settings.GetDefault();
        if (settings is not null) settings.GtkApplicationPreferDarkTheme = prefersDark;
    }

    /// <summary>Loads the shared app sheet for the theme and pins the matching window scheme.</summary>
    public static void ApplyAppTheme(OfferTheme theme, bool isLight)
    {
        ApplyCssToDisplay(BuildAppCss(theme, isLight));
        ApplyWindowScheme(!isLight);
    }

    /// <summary>
    /// The shared sheet: the family's canvas, surface, text, muted and border tokens for the
    /// appearance, with the app's accent on the stock widgets (switches, check buttons, entries,
    /// selections) and on the .cta-default / .cta-loud / .cta-ghost classes.
    /// </summary>
    public static string BuildAppCss(OfferTheme theme, bool isLight)
    {
        string canvas = isLight ? "rgb(250,250,250)" : "rgb(24,24,27)";
        string surface = isLight ? "rgb(241,241,244)" : "rgb(31,31,36)";
        string text = isLight ? "rgb(31,26,20)" : "rgb(255,255,255)";
        string muted = isLight ? "rgb(107,107,112)" : "rgba(255,255,255,0.68)";
        string border = isLight ? "rgb(217,220,224)" : "rgba(255,255,255,0.14)";
        string accent = theme.Accent;
        string onAccent = OnAccent(accent);
        return $$"""
            window, dialog { background-color: {{canvas}}; color: {{text}}; }
            .muted, label.muted { color: {{muted}}; }
            .error, label.error { color: #FF3B30; }
            separator { background-color: {{border}}; }
            entry, textview text, spinbutton { background-color: {{surface}}; color: {{text}}; border: 1px solid {{border}}; border-radius: 6px; }
            entry:focus-within { border-color: {{accent}}; }
            selection, text selection { background-color: {{accent}}; color: {{onAccent}}; }
            switch { background-color: {{border}}; }
            switch:checked { background-color: {{accent}}; }
            switch slider { background-color: #FFFFFF; }
            checkbutton check:checked, checkbutton radio:checked { background-color: {{accent}}; color: {{onAccent}}; border-color: {{accent}}; }
            notebook > header tab:checked { border-bottom: 2px solid {{accent}}; }
            button { border-radius: 8px; }
            .cta-default, .cta-loud, button.suggested-action { background-image: none; background-color: {{accent}}; border-color: {{accent}}; color: {{onAccent}}; font-weight: 600; }
            .cta-ghost { background-image: none; background-color: transparent; border: 1px solid {{accent}}; color: {{accent}}; }
            .accent, label.accent { color: {{accent}}; }
            .card { background-color: {{surface}}; border: 1px solid {{border}}; border-radius: 10px; }
            """;
    }

    /// <summary>The leading label of a settings row; it takes the row's spare width.</summary>
    public static Label LeadLabel(string text, bool wrap = false)
    {
        var label = Label.New(text);
        label.Halign = Align.Start;
        label.Xalign = 0;
        label.Hexpand = true;
        label.Wrap = wrap;
        return label;
    }

    /// <summary>A flat, link-style button.</summary>
    public static Button LinkRow(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.Halign = Align.Start;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    public static Box SwitchRow(string label, bool active, Action<bool> onToggled) =>
        SwitchRow(label, active, onToggled, out _);

    /// <summary>A label with a switch at the end; <paramref name="onToggled"/> hears the user's
    /// changes, not those made through <see cref="SetSwitchValue"/>.</summary>
    public static Box SwitchRow(string label, bool active, Action<bool> onToggled, out Switch toggle)
    {
        var row = Box(Orientation.Horizontal, 12);
        row.Append(LeadLabel(label, true));
        var sw = Switch.New();
        sw.Active = active;
        sw.Valign = Align.Center;
        sw.OnStateSet += (_, e) =>
        {
            if (!settingSwitch) onToggled(e.State);
            return false;
        };
        row.Append(sw);
        toggle = sw;
        return row;
    }

    /// <summary>Sets a SwitchRow's switch without raising its onToggled.</summary>
    public static void SetSwitchValue(Switch toggle, bool value)
    {
        settingSwitch = true;
        try { toggle.Active = value; }
        finally { settingSwitch = false; }
    }

    /// <summary>A texture from an embedded resource, or null when it is missing or unreadable.</summary>
    public static Gdk.Texture? LoadEmbeddedTexture(Assembly assembly, string resourceName)
    {
        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return null;
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes.ToArray()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A Skia colour from "#RRGGBB" (or "#AARRGGBB") with the given alpha.</summary>
    public static SKColor Sk(string hex, byte alpha = 255) => SKColor.Parse(hex).WithAlpha(alpha);

    public static SKColor SkA(string hex, byte alpha) => Sk(hex, alpha);

    /// <summary>Dark ink on a light accent, white on a dark one (WCAG relative luminance).</summary>
    internal static string OnAccent(string accent)
    {
        var c = SKColor.Parse(accent);
        static double Linear(byte v) => v / 255.0 is var s && s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        double luminance = 0.2126 * Linear(c.Red) + 0.7152 * Linear(c.Green) + 0.0722 * Linear(c.Blue);
        return luminance > 0.18 ? "#0B0716" : "#FFFFFF";
    }

    /// <summary>A button carrying one of the shared CTA classes (cta-loud, cta-ghost, cta-default, flat).</summary>
    internal static Button Cta(string label, string cssClass, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass(cssClass);
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>Fills a button with the app's accent and the ink that reads on it.</summary>
    internal static Button Accent(Button button, string accent)
    {
        AddInlineCss(button, $"button {{ background-image: none; background-color: {accent}; border-color: {accent}; color: {OnAccent(accent)}; font-weight: 600; }} button:disabled {{ opacity: 0.55; }}");
        return button;
    }

    /// <summary>A centred, wrapping label with an optional CSS class.</summary>
    internal static Label Text(string text, string? cssClass = null)
    {
        var label = Label.New(text);
        label.Wrap = true;
        label.Justify = Justification.Center;
        label.Halign = Align.Center;
        if (cssClass is not null) label.AddCssClass(cssClass);
        return label;
    }

    /// <summary>Shows the app mark at the top of an onboarding screen (hidden while there is none).</summary>
    internal static void SetAppMark(Image image, Gdk.Texture? texture)
    {
        image.SetFromPaintable(texture);
        image.PixelSize = 88;
        image.Visible = texture is not null;
    }

    /// <summary>Puts the terms / privacy line on a label; links open through the desktop's launcher (xdg-open).</summary>
    internal static void SetLegal(Label label, string? termsUri, string? privacyUri)
    {
        if (!label.HasCssClass("legal"))
        {
            label.AddCssClass("legal");
            label.OnActivateLink += (_, e) => PlatformLauncher.OpenUrl(e.Uri);
        }
        static string Link(string? uri, string text) =>
            uri is null ? text : $"<a href=\"{System.Security.SecurityElement.Escape(uri)}\">{text}</a>";
        label.SetMarkup($"By continuing you agree to the {Link(termsUri, "Terms")} and {Link(privacyUri, "Privacy Policy")}.");
    }

    /// <summary>Runs the action the first time the widget is mapped (the screen is shown).</summary>
    internal static void OnFirstMap(Widget widget, Action action)
    {
        bool shown = false;
        widget.OnMap += (_, _) =>
        {
            if (shown) return;
            shown = true;
            action();
        };
    }

    /// <summary>Time left in words: "3 days", "5 hours", "12 minutes" (rounded up, never below one minute).</summary>
    internal static string Remaining(TimeSpan left)
    {
        static string Count(double n, string unit) => $"{n:0} {unit}{(n == 1 ? "" : "s")}";
        if (left.TotalDays >= 1) return Count(Math.Ceiling(left.TotalDays), "day");
        if (left.TotalHours >= 1) return Count(Math.Ceiling(left.TotalHours), "hour");
        return Count(Math.Max(1, Math.Ceiling(left.TotalMinutes)), "minute");
    }
}
