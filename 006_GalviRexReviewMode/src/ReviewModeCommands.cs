using System.Windows.Input;

namespace GalviRex.ReviewMode;

/// <summary>The routed commands of Review Mode; each attached window binds them to its own id.</summary>
public static class ReviewModeCommands
{
    /// <summary>Opens the review panel for the window the command is routed through.</summary>
    public static RoutedUICommand SendReview { get; } = new("Send Review", nameof(SendReview), typeof(ReviewModeCommands));
}
