using TaldaTo.Onboarding;

namespace NorlaTo.Services.Account;

/// <summary>Describes how one app-access state affects local workflows.</summary>
internal static class AppAccess
{
    /// <summary>
    /// Only trial and subscription states grant access; every other kind denies.
    /// </summary>
    public static bool Grants(AccessState access) =>
        access.Kind is AccessStateKind.TrialActive or AccessStateKind.Entitled;

    /// <summary>
    /// Capture is allowed when the access state grants it or when an experience is already running.
    /// </summary>
    public static bool AllowsCapture(AccessState access, bool experienceRunning) =>
        Grants(access) || experienceRunning;

    /// <summary>Whether a subscription is active.</summary>
    public static bool Owns(AccessState access) => access.Kind == AccessStateKind.Entitled;
}
