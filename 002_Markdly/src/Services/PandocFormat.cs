namespace Markdly.Services;

/// <summary>The export formats offered in the Export dialog, in the order of <see cref="PandocExporter.AllFormats"/>.</summary>
public enum PandocFormat
{
    Docx,
    Epub,
    Html,
    RevealJs,
    Latex,
    Pdf,
}
