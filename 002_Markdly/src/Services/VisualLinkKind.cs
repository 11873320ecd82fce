namespace Markdly.Services;

/// <summary>Where a link in the web editor points (<see cref="VisualLinkTarget"/>).</summary>
public enum VisualLinkKind
{
    /// <summary>An http(s) or mailto address, opened in the browser.</summary>
    External,
    /// <summary>A heading in this document (#anchor).</summary>
    Anchor,
    /// <summary>Another file beside the document.</summary>
    File,
}
