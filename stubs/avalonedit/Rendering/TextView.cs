// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.TextView (not served): the view of the editor's
// TextBox, its scroll position and line geometry. The TextBox draws its text in one colour, so the runs the line
// transformers give (Runs) are kept, not drawn; line tops assume unwrapped lines of DefaultLineHeight.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView : FrameworkElement, ITextRunConstructionContext
{
    public static readonly DependencyProperty LinkTextForegroundBrushProperty =
        DependencyProperty.Register(nameof(LinkTextForegroundBrush), typeof(Brush), typeof(TextView));

    private readonly TextBox _box;
    private readonly Func<TextDocument> _document;

    internal TextView(TextBox box, Func<TextDocument> document)
    {
        _box = box;
        _document = document;
        _box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (e.VerticalChange != 0 || e.HorizontalChange != 0) ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        }));
    }

    public Brush? LinkTextForegroundBrush
    {
        get => (Brush?)GetValue(LinkTextForegroundBrushProperty);
        set => SetValue(LinkTextForegroundBrushProperty, value);
    }

    public event EventHandler? ScrollOffsetChanged;

    public IList<DocumentColorizingTransformer> LineTransformers { get; } = new List<DocumentColorizingTransformer>();

    /// <summary>The runs the line transformers gave each line (1-based) at the last Redraw.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<VisualLineElement>> Runs { get; private set; } =
        new Dictionary<int, IReadOnlyList<VisualLineElement>>();

    public TextDocument Document => _document();

    public double VerticalOffset => _box.VerticalOffset;

    public double DefaultLineHeight => _box.FontSize * _box.FontFamily.LineSpacing;

    public double DocumentHeight => Math.Max(_box.ExtentHeight, Document.LineCount * DefaultLineHeight);

    /// <summary>Runs the line transformers over every line again.</summary>
    public void Redraw()
    {
        var runs = new Dictionary<int, IReadOnlyList<VisualLineElement>>();
        var document = Document;
        for (int number = 1; number <= document.LineCount; number++)
        {
            var line = document.GetLineByNumber(number);
            runs[number] = LineTransformers.SelectMany(t => t.Colorize(this, line)).ToList();
        }
        Runs = runs;
        _box.InvalidateVisual();
    }

    public DocumentLine? GetDocumentLineByVisualTop(double visualTop)
    {
        var document = Document;
        if (document.LineCount == 0) return null;
        int number = (int)Math.Floor(Math.Max(0, visualTop) / DefaultLineHeight) + 1;
        return document.GetLineByNumber(Math.Clamp(number, 1, document.LineCount));
    }

    public double GetVisualTopByDocumentLine(int lineNumber) => (lineNumber - 1) * DefaultLineHeight;
}
