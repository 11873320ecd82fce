namespace Markdly.Onboarding;

/// <summary>
/// What opening the Welcome document does, and the tab it lands on.
/// </summary>
internal readonly record struct WelcomeDocumentPlan(
    WelcomeDocumentAction Action, int TabIndex = -1);
