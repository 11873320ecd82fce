namespace Stickily.Services;

/// <summary>Where the app goes on launch.</summary>
public enum LaunchDestination
{
    /// <summary>
    /// Welcome is the first member, so a default value means Welcome.
    /// </summary>
    Welcome,
    SignIn,
    SignInAccountAware,
    Experience,
    App,
    Hold,
}
