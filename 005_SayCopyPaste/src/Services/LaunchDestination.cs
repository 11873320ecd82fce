/*
 * Lists launch targets with explicit numeric values, so each number stays fixed even if members
 * are reordered.
 */
namespace SayCopyPaste.Services;

public enum LaunchDestination
{
    Welcome = 0,
    SignIn = 1,
    SignInAccountAware = 2,
    Experience = 3,
    App = 4,
    Hold = 5,
}
