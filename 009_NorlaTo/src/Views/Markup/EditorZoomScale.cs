/*
 * Maps zoom factors from 0.05 to 4 onto slider positions 0 to 1 on a log scale, and back again.
 */
using System;

namespace NorlaTo.Views.Markup;

/// Editor zoom slider ↔ effective-scale mapping on a logarithmic scale. Pure.
internal static class EditorZoomScale
{
    public const float Min = 0.05f, Max = 4f;

    /// <summary>
    /// Zoom 1 maps to 2.996 / 4.382 ≈ 0.68. Out-of-range zooms are clamped first.
    /// </summary>
    public static double PositionFor(float zoom) =>
        (Math.Log(Math.Clamp(zoom, Min, Max)) - Math.Log(Min)) / (Math.Log(Max) - Math.Log(Min));

    public static float ZoomFor(double position)
    {
        var p = Math.Clamp(position, 0, 1);
        return (float)Math.Exp(Math.Log(Min) + p * (Math.Log(Max) - Math.Log(Min)));
    }
}
