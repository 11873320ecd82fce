/*
 * The four corners of a rectangle, numbered clockwise from top left.
 */
namespace NorlaTo.Onboarding;

enum SpotlightCorner
{
    TopLeft = 0,
    TopRight = 1,
    BottomRight = 2,
    BottomLeft = 3,
}
