namespace NorlaTo.Models;

/// <summary>The markup editor's tools, in the order the tool palette shows them.</summary>
public enum MarkupTool { Pen, Highlighter, Eraser, Arrow, Rectangle, Ellipse, Text, Blur, Crop }
