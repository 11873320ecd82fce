using System.Windows;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// A redaction that covers one WPF element, keeping its size and behaviour while its content is hidden.
/// </summary>
public sealed record ReviewElementRedaction(FrameworkElement Element) : ReviewRedaction;
