using System.Windows.Media;

namespace GalviRex.ReviewMode;

/// <summary>
/// The brushes the review panel and its pin sheet are drawn with: the surface, its text, muted
/// text, the accent and the text that sits on the accent.
/// </summary>
public sealed record ManualReportPalette(Brush Background, Brush Text, Brush SecondaryText, Brush Accent, Brush OnAccent);
