using System.Text.Json.Serialization;

namespace Markdly.Services;

/// <summary>A message arriving from the web editor into WPF.</summary>
public sealed record VisualEditorMessage(
    string Type,
    string? Text = null,
    int? Revision = null,
    int? From = null,
    int? To = null,
    bool? Focused = null,
    string? Href = null,
    string? Modifier = null,
    bool? CanUndo = null,
    bool? CanRedo = null,
    string? Message = null,
    int? Line = null,
    double? Fraction = null);

/// <summary>The classification of a link target.</summary>
public sealed record VisualLinkTarget(VisualLinkKind Kind, string Target);
