/*
 * Seven places a launch can lead to; Welcome is zero and so the default.
 */
namespace NorlaTo.Services;

public enum LaunchDestination
{
    Welcome = 0,
    SignIn = 1,
    SignInAccountAware = 2,
    ResumeActivation = 3,
    Experience = 4,
    App = 5,
    Hold = 6,
}
