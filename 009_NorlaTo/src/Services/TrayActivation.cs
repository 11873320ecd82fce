/*
 * Four things a tray activation can lead to, with CaptureBar as zero.
 */
namespace NorlaTo.Services;

public enum TrayActivation
{
    CaptureBar = 0,
    SignIn = 1,
    Plans = 2,
    Hold = 3,
}
