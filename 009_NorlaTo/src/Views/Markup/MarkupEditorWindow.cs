using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Services;
using NorlaTo.Utilities;
using SkiaSharp;

namespace NorlaTo.Views.Markup;

/// <summary>
/// The markup editor: the capture with pen, highlighter, arrows, boxes, ellipses, text, blur
/// (pixelate or redact) and crop drawn over it, undo/redo, an eraser that lifts the topmost mark,
/// save (in place for PNG/JPEG, else a copy), save a copy, copy to the clipboard, extract text,
/// and a share link through <see cref="EditorShareFlow"/>. Marks stay separate until saved, so
/// the original pixels are never changed by drawing. Closing with unsaved marks asks first
/// (<see cref="EditorRouting"/>).
/// </summary>
internal sealed class MarkupEditorWindow : ApplicationWindow, IEditorShareHost
{
    /// <summary>
    /// Marks are immutable records and every edit builds a new list, so the lists held on the undo
    /// and redo stacks never change afterwards.
    /// </summary>
    private abstract record Mark(SKColor Color);
    private sealed record Stroke(SKColor Color, IReadOnlyList<SKPoint> Points, bool Highlight) : Mark(Color);
    private sealed record Shape(SKColor Color, EditorGlyph Kind, SKPoint From, SKPoint To) : Mark(Color);
    private sealed record Caption(SKColor Color, SKPoint At, string Text) : Mark(Color);
    /// <summary>
    /// Pixels stays null while the box is being dragged and is filled in at drag end. The colour is
    /// not used.
    /// </summary>
    private sealed record Blur(SKRectI Rect, BlurMode Mode, SKBitmap? Pixels) : Mark(SKColors.Transparent);

    private static readonly (string Name, SKColor Color)[] Palette =
    [
        ("Red", new SKColor(0xE5, 0x39, 0x35)), ("Yellow", new SKColor(0xFB, 0xC0, 0x2D)),
        ("Green", new SKColor(0x43, 0xA0, 0x47)), ("Blue", new SKColor(0x1E, 0x88, 0xE5)), ("Black", SKColors.Black),
    ];

    private readonly NorlaToApp _app;
    private readonly string _imagePath;
    private readonly EditorShareState _state;
    private readonly EditorShareFlow _share;
    private readonly SKBitmap _source;
    private readonly Picture _picture = Picture.New();
    private readonly Label _status = Label.New("");
    private List<Mark> _marks = new();
    private readonly Stack<List<Mark>> _undo = new();
    private readonly Stack<List<Mark>> _redo = new();
    private SKRectI? _crop;
    private EditorGlyph _tool = EditorGlyph.Pen;
    private BlurMode _blurMode = BlurMode.Pixelate;
    private SKColor _color = Palette[0].Color;
    private Mark? _draft;
    private SKRectI? _draftCrop;
    private SKPoint _dragStart;
    private bool _gone;
    private bool _closing;
    private bool _asking;

    public MarkupEditorWindow(NorlaToApp app, string imagePath)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        _app = app;
        _imagePath = imagePath;
        _state = new EditorShareState(imagePath);
        _share = new EditorShareFlow(this);
        // Converting to Rgba8888 makes the byte order match the R8g8b8a8 texture in Render. An
        // unreadable file throws before any widget is built.
        using (var decoded = SKBitmap.Decode(imagePath) ?? throw new IOException($"Can't read {Path.GetFileName(imagePath)}"))
            _source = decoded.Copy(SKColorType.Rgba8888);

        Application = app.GtkApplication;
        Title = $"{Path.GetFileName(imagePath)} — NorlaTo";
        // The image plus room for the toolbar and status line, clamped. A 1920×1080 capture opens
        // at 1400×900; a 300×200 one opens at 640×480.
        SetDefaultSize(Math.Clamp(_source.Width + 40, 640, 1400), Math.Clamp(_source.Height + 120, 480, 900));
        AddCssClass("norlato-root");

        var column = Box.New(Orientation.Vertical, 0);
        column.Append(Toolbar());
        _picture.Vexpand = _picture.Hexpand = true;
        _picture.CanShrink = true;
        var drag = GestureDrag.New();
        drag.OnDragBegin += (_, e) => DragBegin(ToImage(e.StartX, e.StartY));
        // Drag updates give offsets from the start point, so the start stored by the second
        // OnDragBegin handler is added back.
        drag.OnDragUpdate += (_, e) => DragUpdate(ToImage(_dragWidgetX + e.OffsetX, _dragWidgetY + e.OffsetY));
        drag.OnDragEnd += (_, e) => DragEnd(ToImage(_dragWidgetX + e.OffsetX, _dragWidgetY + e.OffsetY));
        drag.OnDragBegin += (_, e) => (_dragWidgetX, _dragWidgetY) = (e.StartX, e.StartY);
        _picture.AddController(drag);
        column.Append(_picture);
        _status.Xalign = 0;
        _status.MarginStart = 8;
        _status.AddCssClass("muted");
        column.Append(_status);
        SetChild(column);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) => OnKey(e.Keyval, e.State);
        AddController(keys);

        // Removed again in OnDestroy, so the outbox does not keep raising into a destroyed window.
        if (_app.SyncOutbox is { } outbox) outbox.Uploaded += RaiseUploaded;
        OnCloseRequest += (_, _) => OnCloseRequested();
        OnDestroy += (_, _) =>
        {
            _gone = true;
            if (_app.SyncOutbox is { } o) o.Uploaded -= RaiseUploaded;
            Gone?.Invoke();
        };
        Render();
    }

    private double _dragWidgetX, _dragWidgetY;

    /// <summary>Raised once when the window is destroyed.</summary>
    public event Action? Gone;

    public bool IsGone => _gone || WindowLifetime.IsGone(this);

    /// <summary>The size the window was left at, for the next editor to open at.</summary>
    public (int Width, int Height, bool Maximized) LastShape => (GetWidth(), GetHeight(), IsMaximized());

    /// <summary>
    /// Asked to make room for another editor: closes at once without unsaved marks; otherwise
    /// asks Save / Discard / Keep editing. True when it closed.
    /// </summary>
    public async Task<bool> GiveWayAsync()
    {
        // Open, Busy and Replace are settled without asking. Only the remaining route reaches the
        // dialog.
        switch (EditorRouting.Decide(!IsGone, HasUnsavedChanges, _asking))
        {
            case EditorRouting.Route.Open:
                return true;
            case EditorRouting.Route.Busy:
                return false;
            case EditorRouting.Route.Replace:
                CloseNow();
                return true;
        }
        var after = await AskAboutUnsavedAsync();
        if (after == EditorRouting.AfterAsk.Keep) return false;
        // A save that fails keeps the editor open and declines to give way.
        if (after == EditorRouting.AfterAsk.SaveThenReplace && await SaveAsync() is null) return false;
        CloseNow();
        return true;
    }

    // ---- IEditorShareHost -------------------------------------------------------------------

    public bool CanShare => _app.Sync?.CanUploadNow == true;
    public bool HasUnsavedChanges => _state.HasUnsavedChanges(File.Exists);
    public string CurrentPath => _state.CurrentPath(File.Exists);

    public bool IsRecordedForSync(string path) =>
        _app.SyncOutbox is { } o && (o.IsQueued(path) || o.CloudIdFor(path, _app.Sync?.CurrentAccountId) is not null);

    public bool IsUploaded(string path) => _app.SyncOutbox?.IsSynced(path) == true;

    public string CloudIdFor(string path) => _app.SyncOutbox?.CloudIdFor(path, _app.Sync?.CurrentAccountId)!;

    public async Task<string> FindUploadedCloudIdAsync(string path)
    {
        if (_app.CloudLibrary is not { } library) return null!;
        var list = await library.ListAsync().ConfigureAwait(false);
        // Matched by file name only, so the first cloud item with the same name wins.
        return list.Ok ? list.Items.FirstOrDefault(i => i.FileName == Path.GetFileName(path))?.Id! : null!;
    }

    public event Action<string, string>? Uploaded;

    public void KickUploads() => _app.SyncOutbox?.Kick();

    public Task<CloudLibraryService.CloudResult<ShareLink>> CreateLinkAsync(string cloudId, ShareLinkDuration duration) =>
        _app.CloudLibrary!.CreateShareLinkAsync(cloudId, duration);

    /// <summary>
    /// Writes the marked-up image: over the capture when it is PNG/JPEG and nothing was cropped
    /// away elsewhere, else as an annotated copy. The saved path, or null when nothing was written.
    /// </summary>
    public Task<string> SaveAsync() => TalviDex.UiDispatcher.InvokeAsync(() => SaveTo(inPlace: true)!);

    private void RaiseUploaded(string captureId, string path) => Uploaded?.Invoke(captureId, path);

    // ---- toolbar and keys ---------------------------------------------------------------------

    private Box Toolbar()
    {
        var bar = Box.New(Orientation.Horizontal, 4);
        bar.MarginStart = bar.MarginEnd = bar.MarginTop = bar.MarginBottom = 6;
        ToggleButton? group = null;
        foreach (var (glyph, tip) in new[]
                 {
                     (EditorGlyph.Pen, "Pen"), (EditorGlyph.Highlight, "Highlighter"), (EditorGlyph.Arrow, "Arrow"),
                     (EditorGlyph.Rect, "Box"), (EditorGlyph.Ellipse, "Ellipse"), (EditorGlyph.Text, "Text"),
                     (EditorGlyph.Blur, "Blur"), (EditorGlyph.Crop, "Crop"), (EditorGlyph.Eraser, "Eraser"),
                 })
        {
            var button = ToggleButton.New();
            button.SetChild(EditorGlyphs.Create(glyph));
            button.TooltipText = tip;
            // The first button becomes the group and the rest join it, so only one tool is active
            // at a time.
            if (group is null) group = button; else button.SetGroup(group);
            button.Active = glyph == _tool;
            button.OnToggled += (_, _) => { if (button.Active) { _tool = glyph; Render(); } }; // a crop shows whole only while cropping
            bar.Append(button);
        }

        var colors = DropDown.NewFromStrings(Palette.Select(p => p.Name).ToArray());
        colors.TooltipText = "Colour";
        colors.OnNotify += (_, e) =>
        {
            // The clamp maps an out-of-range selection, such as GTK's invalid-position value, to
            // the last colour.
            if (e.Pspec.GetName() == "selected") _color = Palette[(int)Math.Min(colors.Selected, (uint)Palette.Length - 1)].Color;
        };
        bar.Append(colors);

        var blur = DropDown.NewFromStrings(["Pixelate", "Redact"]);
        blur.TooltipText = "Blur style";
        // The cast needs the items to stay in BlurMode's value order: Pixelate, then Redact.
        blur.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") _blurMode = (BlurMode)blur.Selected; };
        bar.Append(blur);

        bar.Append(Command("Undo", Undo));
        bar.Append(Command("Redo", Redo));
        bar.Append(Command("Extract text", () => _ = ExtractTextAsync()));
        bar.Append(Command("Copy", () => _ = CopyAsync()));
        bar.Append(Command(EditorShareFlow.MenuLabel, () => _ = ShareAsync()));
        bar.Append(Command("Save copy", () => SaveTo(inPlace: false)));
        var save = Command("Save", () => SaveTo(inPlace: true));
        save.AddCssClass("cta-primary");
        bar.Append(save);
        return bar;
    }

    private static Button Command(string label, System.Action run)
    {
        var b = Button.NewWithLabel(label);
        b.OnClicked += (_, _) => run();
        return b;
    }

    private bool OnKey(uint keyval, Gdk.ModifierType state)
    {
        var ctrl = state.HasFlag(Gdk.ModifierType.ControlMask);
        var shift = state.HasFlag(Gdk.ModifierType.ShiftMask);
        switch (keyval)
        {
            // With Shift held the key arrives as 'Z', so this case has to come before the plain
            // Ctrl+Z case.
            case 'z' or 'Z' when ctrl && shift: Redo(); return true;
            case 'z' when ctrl: Undo(); return true;
            case 'y' when ctrl: Redo(); return true;
            case 's' when ctrl: SaveTo(inPlace: !shift); return true;
            case 'c' when ctrl: _ = CopyAsync(); return true;
            // Close goes through the close request, so unsaved marks still cause the prompt.
            case 0xff1b: Close(); return true; // Escape
            default: return false;
        }
    }

    // ---- drawing ------------------------------------------------------------------------------

    private void DragBegin(SKPoint p)
    {
        _dragStart = p;
        switch (_tool)
        {
            case EditorGlyph.Pen or EditorGlyph.Highlight:
                // The highlighter's alpha 0x66 is 102 of 255, about 40 % opacity, so the capture
                // shows through.
                _draft = new Stroke(_tool == EditorGlyph.Highlight ? _color.WithAlpha(0x66) : _color, [p], _tool == EditorGlyph.Highlight);
                break;
            case EditorGlyph.Eraser:
                // The last match is the topmost mark, because marks are drawn in list order.
                var hit = _marks.LastOrDefault(m => Bounds(m).Contains(p.X, p.Y));
                // Erasing is committed like any other edit, so undo brings the mark back.
                if (hit is not null) Commit(_marks.Where(m => !ReferenceEquals(m, hit)).ToList());
                break;
            case EditorGlyph.Text:
                AskForText(p);
                break;
        }
    }

    private void DragUpdate(SKPoint p)
    {
        switch (_tool)
        {
            case EditorGlyph.Pen or EditorGlyph.Highlight when _draft is Stroke s:
                _draft = s with { Points = [.. s.Points, p] };
                break;
            case EditorGlyph.Arrow or EditorGlyph.Rect or EditorGlyph.Ellipse:
                _draft = new Shape(_color, _tool, _dragStart, p);
                break;
            case EditorGlyph.Blur:
                _draft = new Blur(RectOf(_dragStart, p), _blurMode, null);
                break;
            case EditorGlyph.Crop:
                _draftCrop = RectOf(_dragStart, p);
                break;
            default:
                return;
        }
        Render();
    }

    private void DragEnd(SKPoint p)
    {
        DragUpdate(p);
        // Crops of 4 px or less in either direction are ignored and the current crop stays.
        if (_tool == EditorGlyph.Crop && _draftCrop is { Width: > 4, Height: > 4 } crop)
        {
            _draftCrop = null;
            Commit(_marks, crop);
            return;
        }
        _draftCrop = null;
        if (_draft is Blur { Rect: { Width: > 2, Height: > 2 } rect } b)
            _draft = b with { Pixels = MarkupImageOps.RenderBlur(_source, rect, b.Mode) };
        // Drops blurs too small to render (2 px or less) and shapes shorter than 3 px, which are
        // clicks rather than drags.
        if (_draft is { } mark && !(mark is Blur { Pixels: null }) && !(mark is Shape sh && SKPoint.Distance(sh.From, sh.To) < 3))
            Commit([.. _marks, mark]);
        _draft = null;
        Render();
    }

    private void AskForText(SKPoint at)
    {
        var entry = Entry.New();
        entry.PlaceholderText = "Type, then press Enter";
        var pop = Popover.New();
        pop.SetChild(entry);
        pop.SetParent(_picture);
        var (wx, wy) = ToWidget(at);
        pop.SetPointingTo(new Gdk.Rectangle { X = (int)wx, Y = (int)wy, Width = 1, Height = 1 });
        entry.OnActivate += (_, _) =>
        {
            var text = entry.GetText().Trim();
            if (text.Length > 0) Commit([.. _marks, new Caption(_color, at, text)]);
            pop.Popdown();
        };
        // Unparenting on close lets each text popover go, instead of adding one child to the
        // picture per click.
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    private void Commit(List<Mark> marks, SKRectI? crop = null)
    {
        // Undo entries always come in pairs, marks first and then the crop, and Undo pops them in
        // reverse. Fewer than two entries means there is nothing to undo.
        _undo.Push(_marks);
        _undo.Push(CropMarker(_crop));
        _redo.Clear();
        _marks = marks;
        // A null crop keeps the current crop. It is not cleared.
        if (crop is not null) _crop = crop;
        _state.Edited();
        Render();
    }

    // The crop rides on the undo stack as a one-item list, so undo restores both together.
    private static List<Mark> CropMarker(SKRectI? crop) =>
        crop is { } c ? [new Blur(c, BlurMode.Redact, null)] : [];

    private void Undo()
    {
        if (_undo.Count < 2) return;
        _redo.Push(_marks);
        _redo.Push(CropMarker(_crop));
        var crop = _undo.Pop();
        _marks = _undo.Pop();
        _crop = crop is [Blur b] ? b.Rect : null;
        _state.Edited();
        Render();
    }

    private void Redo()
    {
        if (_redo.Count < 2) return;
        _undo.Push(_marks);
        _undo.Push(CropMarker(_crop));
        var crop = _redo.Pop();
        _marks = _redo.Pop();
        _crop = crop is [Blur b] ? b.Rect : null;
        _state.Edited();
        Render();
    }

    // ---- rendering ----------------------------------------------------------------------------

    /// <summary>The capture with every mark drawn on it, cropped when a crop is set.</summary>
    private SKBitmap Compose(bool withDrafts)
    {
        // Drawing goes into a copy, so _source keeps the original pixels.
        var full = new SKBitmap(_source.Info);
        using (var canvas = new SKCanvas(full))
        {
            canvas.DrawBitmap(_source, 0, 0);
            foreach (var mark in withDrafts && _draft is { } d ? [.. _marks, d] : _marks) Draw(canvas, mark);
            if (withDrafts && _draftCrop is { } dc)
            {
                using var dim = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 2, PathEffect = SKPathEffect.CreateDash([8, 6], 0) };
                canvas.DrawRect(dc, dim);
            }
        }
        // While the crop tool is active the whole image is shown, so a new crop can be drawn over
        // all of it.
        if (_crop is not { } crop || (withDrafts && _tool == EditorGlyph.Crop)) return full;
        var cut = new SKBitmap(crop.Width, crop.Height, full.ColorType, full.AlphaType);
        // ExtractSubset shares the pixels of full, so a copy is taken before full is disposed.
        full.ExtractSubset(cut, crop);
        var copy = cut.Copy();
        full.Dispose();
        cut.Dispose();
        return copy;
    }

    private static void Draw(SKCanvas canvas, Mark mark)
    {
        using var paint = new SKPaint { Color = mark.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        switch (mark)
        {
            case Stroke s:
                // Highlighter strokes are 18 px wide, pen strokes 4 px.
                if (s.Highlight) paint.StrokeWidth = 18;
                using (var path = new SKPath())
                {
                    // Never empty: a stroke starts with its first point in DragBegin.
                    path.MoveTo(s.Points[0]);
                    foreach (var pt in s.Points.Skip(1)) path.LineTo(pt);
                    canvas.DrawPath(path, paint);
                }
                break;
            case Shape { Kind: EditorGlyph.Rect } r:
                // Standardized turns the negative width or height of a drag made up or left into a
                // normal rectangle.
                canvas.DrawRect(SKRect.Create(r.From, new SKSize(r.To.X - r.From.X, r.To.Y - r.From.Y)).Standardized, paint);
                break;
            case Shape { Kind: EditorGlyph.Ellipse } e:
                canvas.DrawOval(SKRect.Create(e.From, new SKSize(e.To.X - e.From.X, e.To.Y - e.From.Y)).Standardized, paint);
                break;
            // The arrowhead's corners lie 18 px back from the tip, 0.45 rad to either side of the
            // line. An arrow pointing right puts them at (To.X − 16.2, To.Y ∓ 7.8).
            case Shape a:
                canvas.DrawLine(a.From, a.To, paint);
                var angle = Math.Atan2(a.To.Y - a.From.Y, a.To.X - a.From.X);
                using (var head = new SKPath())
                {
                    head.MoveTo(a.To);
                    head.LineTo(a.To.X - 18 * (float)Math.Cos(angle - 0.45), a.To.Y - 18 * (float)Math.Sin(angle - 0.45));
                    head.LineTo(a.To.X - 18 * (float)Math.Cos(angle + 0.45), a.To.Y - 18 * (float)Math.Sin(angle + 0.45));
                    head.Close();
                    paint.Style = SKPaintStyle.Fill;
                    canvas.DrawPath(head, paint);
                }
                break;
            case Caption c:
                paint.Style = SKPaintStyle.Fill;
                using (var font = new SKFont(SKTypeface.Default, 28))
                    canvas.DrawText(c.Text, c.At.X, c.At.Y + 28, font, paint);
                break;
            case Blur { Pixels: { } pixels } b:
                canvas.DrawBitmap(pixels, b.Rect.Left, b.Rect.Top);
                break;
            // A Blur without pixels is the preview during a drag and is only outlined.
            case Blur b:
                using (var outline = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = 2 })
                    canvas.DrawRect(b.Rect, outline);
                break;
        }
    }

    private void Render()
    {
        using var composed = Compose(withDrafts: true);
        // The pixels are copied into GLib.Bytes, so the texture does not depend on the bitmap
        // disposed at the end of this method.
        var bytes = GLib.Bytes.New(composed.GetPixelSpan().ToArray());
        _picture.SetPaintable(Gdk.MemoryTexture.New(composed.Width, composed.Height,
            Gdk.MemoryFormat.R8g8b8a8Premultiplied, bytes, (nuint)composed.RowBytes));
        _status.SetText($"{composed.Width} × {composed.Height}{(HasUnsavedChanges ? " · unsaved" : "")}");
    }

    private SKRect Bounds(Mark mark) => mark switch
    {
        Stroke s => SKRect.Create(s.Points.Min(p => p.X) - 9, s.Points.Min(p => p.Y) - 9,
            s.Points.Max(p => p.X) - s.Points.Min(p => p.X) + 18, s.Points.Max(p => p.Y) - s.Points.Min(p => p.Y) + 18),
        Shape sh => SKRect.Create(Math.Min(sh.From.X, sh.To.X) - 6, Math.Min(sh.From.Y, sh.To.Y) - 6,
            Math.Abs(sh.To.X - sh.From.X) + 12, Math.Abs(sh.To.Y - sh.From.Y) + 12),
        Caption c => SKRect.Create(c.At.X, c.At.Y, 16 * c.Text.Length, 36),
        Blur b => b.Rect,
        _ => SKRect.Empty,
    };

    /// <summary>
    /// Truncates to whole pixels and orders the corners, so a drag in any direction gives a
    /// positive size.
    /// </summary>
    private static SKRectI RectOf(SKPoint a, SKPoint b) => SKRectI.Create(
        (int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y), (int)Math.Abs(b.X - a.X), (int)Math.Abs(b.Y - a.Y));

    // The picture keeps the aspect ratio and centres the image; these map between its pixels and the image's.
    private (double Scale, double OffsetX, double OffsetY) Fit()
    {
        // Before layout the picture's size is 0. Using 1 keeps the scale above zero, so ToImage
        // never divides by zero.
        var w = Math.Max(1, _picture.GetWidth());
        var h = Math.Max(1, _picture.GetHeight());
        var (iw, ih) = _crop is { } c && _tool != EditorGlyph.Crop ? (c.Width, c.Height) : (_source.Width, _source.Height);
        // Example: an 800×600 picture showing a 1600×900 image gives scale 0.5 and offsets (0,
        // 75).
        var scale = Math.Min((double)w / iw, (double)h / ih);
        return (scale, (w - iw * scale) / 2, (h - ih * scale) / 2);
    }

    private SKPoint ToImage(double x, double y)
    {
        var (s, ox, oy) = Fit();
        var (cx, cy) = _crop is { } c && _tool != EditorGlyph.Crop ? (c.Left, c.Top) : (0, 0);
        return new SKPoint(
            (float)Math.Clamp((x - ox) / s + cx, 0, _source.Width - 1),
            (float)Math.Clamp((y - oy) / s + cy, 0, _source.Height - 1));
    }

    private (double X, double Y) ToWidget(SKPoint p)
    {
        var (s, ox, oy) = Fit();
        var (cx, cy) = _crop is { } c ? (c.Left, c.Top) : (0, 0);
        return ((p.X - cx) * s + ox, (p.Y - cy) * s + oy);
    }

    // ---- output -------------------------------------------------------------------------------

    /// <summary>Saves in place (PNG/JPEG) or as an annotated copy; the path written, or null.</summary>
    private string? SaveTo(bool inPlace)
    {
        var current = CurrentPath;
        // Only writes over the file when the format allows it and the current path is still the
        // one opened.
        var replace = inPlace && MarkupImageOps.CanReplaceInPlace(current) && current == _imagePath;
        var target = replace ? current : MarkupImageOps.SaveCopyPath(_imagePath, _app.Settings.SavePath, File.Exists);
        try
        {
            using var composed = Compose(withDrafts: false);
            // Quality 92 applies to JPEG. PNG output is lossless.
            using var data = composed.Encode(MarkupImageOps.IsJpegPath(target) ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 92);
            // Written to a temporary file and then moved over the target, so a failed write leaves
            // the existing file as it was.
            var tmp = target + ".tmp";
            using (var file = File.Create(tmp)) data.SaveTo(file);
            File.Move(tmp, target, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Markup save failed: {ex.Message}", "markup");
            _app.NotifyFailure("Couldn't save", "The marked-up image could not be written.");
            return null;
        }
        if (replace) _state.ReplacedOriginal(); else _state.SavedCopy(target);
        _app.Files?.QueueForSync(target, MarkupImageOps.IsJpegPath(target) ? "jpeg" : "png", "markup");
        _app.LibraryWindowIfOpen?.RefreshAfterReplace();
        Render();
        _status.SetText($"Saved — {Path.GetFileName(target)}");
        return target;
    }

    private async Task CopyAsync()
    {
        using var composed = Compose(withDrafts: false);
        var tmp = Path.Combine(Path.GetTempPath(), $"norlato-copy-{Guid.NewGuid():N}.png");
        using (var data = composed.Encode(SKEncodedImageFormat.Png, 100))
        using (var file = File.Create(tmp)) data.SaveTo(file);
        // The temporary PNG is deleted once the clipboard call returns. A failed delete is
        // ignored.
        await FileService.CopyImageToClipboard(tmp);
        try { File.Delete(tmp); } catch { }
        _status.SetText("Copied to the clipboard");
    }

    private async Task ExtractTextAsync()
    {
        using var composed = Compose(withDrafts: false);
        var tmp = Path.Combine(Path.GetTempPath(), $"norlato-ocr-{Guid.NewGuid():N}.png");
        using (var data = composed.Encode(SKEncodedImageFormat.Png, 100))
        using (var file = File.Create(tmp)) data.SaveTo(file);
        try
        {
            var result = await OcrService.RunAsync(tmp, OcrTrigger.Editor);
            if (result.Status == OcrStatus.Success)
            {
                await OcrService.CopyTextToClipboard(result.Text);
                _status.SetText("Text copied to the clipboard");
            }
            else await MarkupDialog.TellAsync(this, "No text copied", string.IsNullOrEmpty(result.Detail) ? "No readable text was found." : result.Detail);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    private async Task ShareAsync()
    {
        var outcome = await _share.RunAsync(ShareLinkPolicy.Default, stage =>
            TalviDex.UiDispatcher.Post(() => _status.SetText(stage switch
            {
                EditorShareStage.Saving => "Saving…",
                EditorShareStage.Uploading => EditorShareFlow.UploadingLabel,
                _ => "Making the link…",
            })));
        await TalviDex.UiDispatcher.InvokeAsync(async () =>
        {
            switch (outcome.Result)
            {
                case EditorShareResult.Linked:
                    await OcrService.CopyTextToClipboard(outcome.Link!.Url);
                    _status.SetText("Share link copied");
                    break;
                case EditorShareResult.SyncOff:
                    await MarkupDialog.TellAsync(this, EditorShareFlow.SyncOffCaption, "Share links come from your cloud library.");
                    break;
                case EditorShareResult.UploadTimedOut:
                    await MarkupDialog.TellAsync(this, EditorShareFlow.TimedOutTitle, EditorShareFlow.TimedOutBody);
                    break;
                case EditorShareResult.LinkFailed or EditorShareResult.SaveFailed:
                    await MarkupDialog.TellAsync(this, "Couldn't share", outcome.Error ?? "The link couldn't be made.");
                    break;
                default:
                    _status.SetText("");
                    break;
            }
        });
    }

    // ---- closing ------------------------------------------------------------------------------

    private bool OnCloseRequested()
    {
        // _closing lets the Close from CloseNow through without asking again. Returning true holds
        // this close while the question is open.
        if (_closing || !HasUnsavedChanges) return false;
        _ = CloseAfterAskAsync();
        return true;
    }

    private async Task CloseAfterAskAsync()
    {
        var after = await AskAboutUnsavedAsync();
        if (after == EditorRouting.AfterAsk.Keep) return;
        // If saving fails, the window stays open with its marks.
        if (after == EditorRouting.AfterAsk.SaveThenReplace && SaveTo(inPlace: true) is null) return;
        CloseNow();
    }

    private async Task<EditorRouting.AfterAsk> AskAboutUnsavedAsync()
    {
        // While the dialog is up, EditorRouting sees _asking and GiveWayAsync gets Busy back.
        _asking = true;
        try
        {
            // Brings the window forward so the question appears over the marks it concerns.
            Present();
            var choice = await MarkupDialog.AskAsync(this, EditorRouting.AskTitle, EditorRouting.AskMessage,
                new MarkupDialog.Choice("Keep editing"), new MarkupDialog.Choice("Discard"), new MarkupDialog.Choice("Save", Primary: true));
            // A dismissed dialog gives null, which is passed on as "".
            return EditorRouting.Answer(choice ?? "");
        }
        finally
        {
            _asking = false;
        }
    }

    private void CloseNow()
    {
        _closing = true;
        Close();
    }
}
