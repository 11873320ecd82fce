namespace Markdly.Services;

/// <summary>
/// Where a document lands when it is opened or brought in: the tab the user is
/// on, a tab of its own, or a window of its own. The choice is data rather than
/// a few booleans, so each caller states it once.
/// </summary>
public enum DocumentLanding
{
    /// <summary>Put it where the user already is.</summary>
    ThisTab,

    /// <summary>Give it a tab of its own.</summary>
    NewTab,

    /// <summary>Give it a window of its own.</summary>
    NewWindow,
}
