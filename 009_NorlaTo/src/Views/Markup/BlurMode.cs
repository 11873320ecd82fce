/*
 * Two ways to hide an area: pixelate, the zero default, or redact.
 */
namespace NorlaTo.Views.Markup;

enum BlurMode
{
    Pixelate = 0,
    Redact = 1,
}
