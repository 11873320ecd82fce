/*
 * Fifteen editor icons numbered 0 to 14, covering tools, zoom controls and a check.
 */
namespace NorlaTo.Views.Markup;

enum EditorGlyph
{
    Select = 0,
    Pen = 1,
    Highlight = 2,
    Eraser = 3,
    Arrow = 4,
    Rect = 5,
    Ellipse = 6,
    Text = 7,
    Blur = 8,
    Crop = 9,
    ExtractText = 10,
    ZoomOut = 11,
    ZoomIn = 12,
    Fit = 13,
    Check = 14,
}
