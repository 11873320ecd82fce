namespace Markdly.Onboarding;

/// <summary>Where the shell sends the user next: the app itself, a holding
/// screen, or the money screen.</summary>
internal enum ShellDestination { App, Hold, Money }

/// <summary>The corner a concierge spotlight's panel sits in, relative to the
/// highlighted control. Each platform host decides what a corner physically is;
/// the shell only names it.</summary>
internal enum SpotlightCorner { TopLeft, TopRight, BottomRight, BottomLeft }

/// <summary>What the first-launch concierge does with the welcome document — one
/// word per call, in the terms the view acts in, so the policy stays in the shell
/// instead of being re-decided in each view.</summary>
internal enum WelcomeDocumentAction
{
    /// <summary>A welcome document already exists: select it, and say nothing.</summary>
    AlreadyShowing,

    /// <summary>Switch to the tab that holds the welcome document.</summary>
    SwitchToTab,

    /// <summary>Put the welcome document into the active tab.</summary>
    SeedActiveTab,

    /// <summary>Open the welcome document in a tab of its own.</summary>
    OpenNewTab,
}
