namespace Markdly.Services.Editor;

/// <summary>
/// The tokens the visual editor's JavaScript builds its theme from: the built-in
/// theme's id and the colours that drive the page's base styles. Pure mapping from
/// the host's chosen theme and colour scheme to those values, so it is testable
/// without GTK or the bridge.
/// </summary>
internal static class VisualEditorTheme
{
	/// <summary>The built-in theme id in <c>editor.js</c> matching
	/// <paramref name="theme"/>.</summary>
	public static string BuiltinName(ThemeService.PreviewTheme theme) => theme switch
	{
		ThemeService.PreviewTheme.Serif => "serif",
		ThemeService.PreviewTheme.Mono => "mono",
		ThemeService.PreviewTheme.Minimal => "minimal",
		_ => "standard"
	};

	/// <summary>The theme id, colour scheme, background and text colour the page's
	/// base styles use.</summary>
	public static Dictionary<string, object> Tokens(
		ThemeService.PreviewTheme theme, bool isLight) => new()
	{
		["name"] = BuiltinName(theme),
		["colorScheme"] = isLight ? "light" : "dark",
		["background"] = isLight ? "#FFFFFF" : "#18181B",
		["text"] = isLight ? "#1F1A14" : "#FAFAFA"
	};
}
