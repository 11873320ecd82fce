namespace NorlaTo.Models;

/// <summary>Stroke widths for pen, highlighter and shapes; the value is the width in pixels.</summary>
public enum LineThickness { Thin = 2, Medium = 4, Thick = 8 }
