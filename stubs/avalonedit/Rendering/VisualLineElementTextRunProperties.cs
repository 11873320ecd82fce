// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.VisualLineElementTextRunProperties (not served):
// the look of one run of a line, as a colorizer sets it.
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class VisualLineElementTextRunProperties
{
    public Brush? ForegroundBrush { get; private set; }

    public Brush? BackgroundBrush { get; private set; }

    public TextDecorationCollection? TextDecorations { get; private set; }

    public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;

    public void SetBackgroundBrush(Brush brush) => BackgroundBrush = brush;

    public void SetTextDecorations(TextDecorationCollection decorations) => TextDecorations = decorations;
}
