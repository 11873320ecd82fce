using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Pure sunburst (radial partition) layout: distributes ring space across a
/// node's children proportionally by size, recursing outward child-first.
/// Ring 0 is the root's direct children (innermost band). No Gtk here — unit-testable.
/// </summary>
public static class SunburstLayout
{
    /// <summary>Cap on how far below the root we render.</summary>
    public const int MaxRings = 5;

    /// <summary>Center disk radius as a fraction of the outer radius.</summary>
    public const double CenterRadiusFraction = 0.14;

    /// <summary>Smallest segment angle (≈0.5°) that is still rendered.</summary>
    public const double MinRenderAngle = 0.5 * (Math.PI / 180.0);

    /// <summary>Minimum usable ring width in pixels (UX rule).</summary>
    public const double MinRingWidth = 12.0;

    /// <summary>
    /// Compute the sunburst layout for the given viewport size. Returns the
    /// laid-out segment list (angles, radii + Id/Ring) plus the geometry;
    /// the caller turns this into Cairo in the view layer.
    /// </summary>
    public static (List<SunburstSegment> Segments, SunburstGeometry Geometry) Layout(
        FileNode root, double width, double height,
        int maxRings = MaxRings, IReadOnlySet<string>? hiddenNodes = null)
    {
        // Center of the viewport; all segment angles and radii are relative to this point.
        double cx = width / 2.0;
        double cy = height / 2.0;
        // The chart fits the smaller side, e.g. an 800×600 viewport gives an outer radius of 300.
        double outerRadius = Math.Min(width, height) / 2.0;
        if (outerRadius <= 0)
        {
            return (new List<SunburstSegment>(), new SunburstGeometry(cx, cy, 0, 0, maxRings));
        }

        double centerRadius = outerRadius * CenterRadiusFraction;
        // Worked example: outer 300, center 300 × 0.14 = 42, ring width (300 − 42) / 5 = 51.6.
        double ringWidth = (outerRadius - centerRadius) / maxRings;
        var geometry = new SunburstGeometry(cx, cy, centerRadius, ringWidth, maxRings);

        // With 5 rings the ring width is 0.86 × outer / 5, so anything under about 140 px on the
        // smaller side returns no segments but a valid geometry.
        if (ringWidth < MinRingWidth || root.SizeBytes <= 0)
        {
            // Too small to paint legibly.
            return (new List<SunburstSegment>(), geometry);
        }

        var segments = new List<SunburstSegment>();
        // Full circle starting at 12 o'clock, going clockwise (screen angle increases).
        double fullSpan = 2.0 * Math.PI; // [-π/2, 3π/2]
        // The layout covers [-π/2, 3π/2); HitTest normalizes atan2 into this same range, so
        // changing the start angle means changing both.
        LayoutChildren(root, ring: 0, startAngle: -Math.PI / 2.0, endAngle: -Math.PI / 2.0 + fullSpan,
            topLevelIndex: null, maxRings: maxRings, geometry, hiddenNodes, segments);

        return (segments, geometry);
    }

    /// <summary>
    /// Lay out <paramref name="node"/>'s children within the arc
    /// [startAngle, endAngle] at the given ring band, then recurse into each
    /// directory child one ring further out (child-first).
    /// </summary>
    private static void LayoutChildren(
        FileNode node,
        int ring,
        double startAngle,
        double endAngle,
        int? topLevelIndex,
        int maxRings,
        SunburstGeometry geometry,
        IReadOnlySet<string>? hiddenNodes,
        List<SunburstSegment> output)
    {
        // Ring maxRings would lie past the outer radius, so recursion stops here.
        if (ring >= maxRings)
        {
            return;
        }

        // Filter then sort by size descending.
        var children = node.Children
            .Where(c => c.SizeBytes > 0)
            .Where(c => hiddenNodes == null || hiddenNodes.Count == 0 || !hiddenNodes.Contains(c.Id))
            .OrderByDescending(c => c.SizeBytes)
            .ToList();

        if (children.Count == 0)
        {
            return;
        }

        // The total covers only visible children, so space of hidden or zero-size entries goes to
        // their siblings instead of leaving a gap.
        long total = 0;
        foreach (var child in children)
        {
            total += child.SizeBytes;
        }

        if (total <= 0)
        {
            return;
        }

        double span = endAngle - startAngle;
        if (span <= 0)
        {
            return;
        }

        double innerRadius = geometry.CenterRadius + geometry.RingWidth * ring;
        double outerRadius = innerRadius + geometry.RingWidth;

        double angle = startAngle;
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            // Worked example: a 25-byte child of a 100-byte total in a full circle gets 2π × 0.25
            // = π/2.
            double childSpan = span * (child.SizeBytes / (double)total);
            double start = angle;
            double end = angle + childSpan;
            // The angle advances before the size check, so a skipped tiny segment leaves its gap
            // and later siblings keep their positions.
            angle = end;

            if (childSpan < MinRenderAngle)
            {
                continue; // below minimum visible segment — still counted in total
            }

            // Top-level children use their sorted position; every descendant inherits its
            // ancestor's slot, so a whole wedge shares one index.
            int slotIndex = topLevelIndex ?? i;
            output.Add(new SunburstSegment(child.Id, ring, slotIndex, start, end, innerRadius, outerRadius));

            // Only rendered segments recurse, so descendants of a skipped segment are never laid
            // out; child arcs always nest inside the parent's arc.
            if (child.Kind == FileKind.Directory && child.Children.Count > 0)
            {
                LayoutChildren(child, ring + 1, start, end,
                    topLevelIndex: slotIndex,
                    maxRings, geometry, hiddenNodes, output);
            }
        }
    }

    /// <summary>
    /// Hit-test a canvas point against laid-out segments. Math-only (no Cairo):
    /// inverse of the radial coordinates.
    /// </summary>
    public static SunburstSegment? HitTest(
        double x, double y, IReadOnlyList<SunburstSegment> segments, SunburstGeometry geo)
    {
        // A zero ring width comes from an empty viewport; division below would be undefined.
        if (geo.RingWidth <= 0)
        {
            return null;
        }

        double dx = x - geo.CenterX;
        double dy = y - geo.CenterY;
        double r = Math.Sqrt(dx * dx + dy * dy);
        if (r < geo.CenterRadius || r > geo.OuterRadius)
        {
            return null;
        }

        // A point exactly on the outer edge floors to MaxRings and is rejected by the next check.
        int ring = (int)Math.Floor((r - geo.CenterRadius) / geo.RingWidth);
        if (ring < 0 || ring >= geo.MaxRings)
        {
            return null;
        }

        // atan2 in screen coords matches the render angles, which start at -π/2 going clockwise.
        double angle = Math.Atan2(dy, dx);
        // atan2 returns (-π, π]; e.g. -3π/4 (upper left) becomes 5π/4 to match the layout range.
        while (angle < -Math.PI / 2.0)
        {
            angle += 2.0 * Math.PI;
        }

        while (angle >= 3.0 * Math.PI / 2.0)
        {
            angle -= 2.0 * Math.PI;
        }

        // Sibling arcs in one ring never overlap, and the half-open test puts a shared boundary in
        // the later segment.
        foreach (var seg in segments)
        {
            if (seg.Ring != ring)
            {
                continue;
            }

            if (angle >= seg.StartAngle && angle < seg.EndAngle)
            {
                return seg;
            }
        }

        return null;
    }
}
