/*
 * Lists the three destinations the app can be sent to.
 */
namespace Stickily.Services;

public enum AppDestination
{
    App,
    Hold,
    Money,
}
