namespace Markdly.Onboarding;

/// <summary>Where the host's gate sends the user after a resolved launch:
/// the editor, a holding screen, or one of the money surfaces.</summary>
internal enum GateDestination { App, Hold, TrialChooser, ExpiryChooser, FinalWall }
