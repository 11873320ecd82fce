using TaldaTo.Onboarding;
using NorlaTo.Services.Account;

namespace NorlaTo.Services;

/// <summary>
/// What the tray icon does with a click or menu pick: wait while the
/// session or access state is unknown, ask for sign-in, show the plans
/// screen, or open the capture bar once access is granted.
/// </summary>
public static class TrayActivationRoute
{
    /// <summary>
    /// Order matters: storage trouble holds even a signed-out user, and sign-in comes before any
    /// access check.
    /// </summary>
    public static TrayActivation For(
        bool isSignedIn, AccessState access, bool accessResolved,
        bool sessionStorageUnavailable)
    {
        if (sessionStorageUnavailable) return TrayActivation.Hold;
        if (!isSignedIn) return TrayActivation.SignIn;
        // A signed-in user whose access is still unknown waits instead of being sent to the plans
        // screen.
        if (!accessResolved) return TrayActivation.Hold;
        return AppAccess.Grants(access)
            ? TrayActivation.CaptureBar
            : TrayActivation.Plans;
    }
}
