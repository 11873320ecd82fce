using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Utilities;

namespace NorlaTo.Views.Markup;

/// <summary>
/// The Windows markup editor the library window opens on a cloud screenshot: the image under an ink
/// layer driven by the <see cref="ToolPalette"/>. Pen, highlighter and eraser work on ink; arrow,
/// rectangle, ellipse, blur (redacted, as the GTK editor's redact) and crop are dragged; text goes
/// where the user clicks. Save (button or Ctrl+S) does what the GTK editor's Save does: it writes the marked-up image over
/// the file path it was opened with (PNG or JPEG; any other format as an annotated PNG copy in the settings' save folder),
/// records that file as the cloud screenshot's local copy, and queues the saved file for upload through the sync service.
/// </summary>
public sealed class MarkupEditorWindow : Window
{
    private readonly BitmapSource _source;
    private readonly string _filePath;
    private readonly AppSettings _settings;
    private readonly FileService _fileService;
    private readonly SyncService? _syncService;
    private readonly CloudMappingStore? _cloudMappingStore;
    private readonly string? _screenshotId;
    private readonly ToolPalette _palette;
    private readonly Grid _surface = new();
    private readonly InkCanvas _ink = new() { Background = Brushes.Transparent };
    private readonly Rectangle _cropMark = new()
    {
        Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = [4, 3],
        Visibility = Visibility.Collapsed, IsHitTestVisible = false,
    };
    private System.Windows.Shapes.Path? _draft;
    private Point _dragStart;
    private bool _dragging;
    private Rect? _crop;

    public MarkupEditorWindow(
        BitmapSource source,
        string filePath,
        AppSettings settings,
        FileService fileService,
        SyncService? syncService,
        CloudMappingStore? cloudMappingStore,
        string? screenshotId = null)
    {
        _source = source;
        _filePath = filePath;
        _settings = settings;
        _fileService = fileService;
        _syncService = syncService;
        _cloudMappingStore = cloudMappingStore;
        _screenshotId = screenshotId;
        Title = System.IO.Path.GetFileName(filePath);
        Width = 1000;
        Height = 720;

        EnsurePaletteStyles();
        _palette = new ToolPalette();
        _palette.ToolChanged += _ => ApplyTool();
        _palette.ColorChanged += _ => ApplyTool();
        _palette.ThicknessChanged += _ => ApplyTool();
        ApplyTool();

        _surface.Width = source.PixelWidth;
        _surface.Height = source.PixelHeight;
        _surface.Children.Add(new Image { Source = source, Stretch = Stretch.Fill });
        _surface.Children.Add(_ink);
        _ink.Children.Add(_cropMark);
        _ink.PreviewMouseLeftButtonDown += OnPress;
        _ink.PreviewMouseMove += OnDrag;
        _ink.PreviewMouseLeftButtonUp += OnRelease;

        var save = new Button { Content = "Save", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8) };
        save.Click += (_, _) => Save();
        var top = new DockPanel();
        DockPanel.SetDock(save, Dock.Right);
        top.Children.Add(save);
        top.Children.Add(_palette);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer
        {
            Content = _surface,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save(); e.Handled = true; }
        };
    }

    /// <summary>The palette looks its button styles up while it is built, so they must be in the application's resources first.</summary>
    private static void EnsurePaletteStyles()
    {
        if (Application.Current is not { } app) return;
        foreach (var key in new[] { "ToolButtonStyle", "PillButtonStyle" })
        {
            if (app.Resources.Contains(key)) continue;
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(2)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            app.Resources[key] = style;
        }
    }

    private void ApplyTool()
    {
        var tool = _palette.SelectedTool;
        double width = (int)_palette.SelectedThickness;
        _ink.EditingMode = tool switch
        {
            MarkupTool.Pen or MarkupTool.Highlighter => InkCanvasEditingMode.Ink,
            MarkupTool.Eraser => InkCanvasEditingMode.EraseByStroke,
            _ => InkCanvasEditingMode.None,
        };
        _ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = _palette.SelectedColor,
            IsHighlighter = tool == MarkupTool.Highlighter,
            Width = tool == MarkupTool.Highlighter ? width * 4 : width,
            Height = tool == MarkupTool.Highlighter ? width * 4 : width,
            FitToCurve = true,
        };
    }

    private void OnPress(object sender, MouseButtonEventArgs e)
    {
        if (_ink.EditingMode != InkCanvasEditingMode.None) return;
        _dragStart = e.GetPosition(_ink);
        var tool = _palette.SelectedTool;
        if (tool == MarkupTool.Text)
        {
            var box = new TextBox
            {
                FontSize = _palette.SelectedTextSize,
                Foreground = new SolidColorBrush(_palette.SelectedColor),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                MinWidth = 40,
            };
            InkCanvas.SetLeft(box, _dragStart.X);
            InkCanvas.SetTop(box, _dragStart.Y);
            _ink.Children.Add(box);
            box.Focus();
            e.Handled = true;
            return;
        }
        if (tool != MarkupTool.Crop)
        {
            _draft = new System.Windows.Shapes.Path
            {
                Stroke = new SolidColorBrush(_palette.SelectedColor),
                StrokeThickness = (int)_palette.SelectedThickness,
                Fill = tool == MarkupTool.Blur ? Brushes.Black : null,
                IsHitTestVisible = false,
            };
            _ink.Children.Add(_draft);
        }
        _dragging = true;
        _ink.CaptureMouse();
        e.Handled = true;
    }

    private void OnDrag(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var at = e.GetPosition(_ink);
        var box = new Rect(_dragStart, at);
        if (_palette.SelectedTool == MarkupTool.Crop)
        {
            InkCanvas.SetLeft(_cropMark, box.X);
            InkCanvas.SetTop(_cropMark, box.Y);
            _cropMark.Width = box.Width;
            _cropMark.Height = box.Height;
            _cropMark.Visibility = Visibility.Visible;
            _crop = box;
            return;
        }
        if (_draft is null) return;
        _draft.Data = _palette.SelectedTool switch
        {
            MarkupTool.Ellipse => new EllipseGeometry(box),
            MarkupTool.Arrow => Arrow(_dragStart, at, 4 * (int)_palette.SelectedThickness),
            _ => new RectangleGeometry(box),
        };
    }

    private void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _draft = null;
        _ink.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>A shaft from <paramref name="from"/> to <paramref name="to"/> with a two-stroke head at the tip.</summary>
    private static Geometry Arrow(Point from, Point to, double head)
    {
        var back = from - to;
        if (back.Length > 0) back.Normalize();
        var left = new Matrix(); left.Rotate(30);
        var right = new Matrix(); right.Rotate(-30);
        var group = new GeometryGroup();
        group.Children.Add(new LineGeometry(from, to));
        group.Children.Add(new LineGeometry(to, to + left.Transform(back) * head));
        group.Children.Add(new LineGeometry(to, to + right.Transform(back) * head));
        return group;
    }

    private static bool IsJpeg(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg";

    /// <summary>Where Save writes, as the GTK editor saves: over the file for PNG and JPEG, else an annotated PNG copy in the save folder.</summary>
    private string SaveTarget() =>
        IsJpeg(_filePath) || System.IO.Path.GetExtension(_filePath).Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? _filePath
            : StoragePath.CombineUnderDirectory(StoragePath.NormalizeUserSaveDirectoryOrDefault(_settings.SavePath),
                System.IO.Path.GetFileNameWithoutExtension(_filePath) + "-annotated.png", "Screenshot-annotated.png");

    /// <summary>
    /// Renders image and marks at the image's pixel size (cropped when a crop is set), writes them to the file and queues it
    /// for upload, as the GTK editor's Save does.
    /// </summary>
    private void Save()
    {
        _cropMark.Visibility = Visibility.Collapsed;
        var rendered = new RenderTargetBitmap(_source.PixelWidth, _source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(_surface);
        BitmapSource output = rendered;
        if (_crop is { } c)
        {
            var area = Rect.Intersect(c, new Rect(0, 0, _source.PixelWidth, _source.PixelHeight));
            if (!area.IsEmpty && area.Width >= 1 && area.Height >= 1)
                output = new CroppedBitmap(rendered, new Int32Rect((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height));
        }
        var target = SaveTarget();
        BitmapEncoder encoder = IsJpeg(target) ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output));
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            using (var file = File.Create(target)) encoder.Save(file);
            if (_screenshotId is not null && target == _filePath) _cloudMappingStore?.SetCloudId(_filePath, _screenshotId);
            // The GTK editor's saves are uploaded the same way: queued in the sync outbox when sync can run for the account.
            _fileService.QueueForSync(target, IsJpeg(target) ? "jpeg" : "png", "markup", _syncService);
            Title = System.IO.Path.GetFileName(target) + " — saved";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save: {ex.Message}", "Markup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        if (_crop is not null) _cropMark.Visibility = Visibility.Visible;
    }
}
