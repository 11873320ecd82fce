/*
 * What is wrong with a key combination; None, which is zero, means nothing.
 */
namespace NorlaTo.Services.Shortcuts;

enum ComboProblem
{
    None = 0,
    Empty = 1,
    Incomplete = 2,
    UnknownKey = 3,
    TooManyKeys = 4,
    NeedsModifier = 5,
}
