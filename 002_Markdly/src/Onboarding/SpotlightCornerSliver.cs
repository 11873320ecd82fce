namespace Markdly.Onboarding;

/// <summary>
/// One spotlight corner's circle sliver, in window coordinates: the part that is
/// inside the corner square but outside its quarter circle, which stays dimmed
/// even with the cut-out lifted. <see cref="ArcCentre"/> is the window coordinate
/// the arc curves around. <see cref="Dims"/> answers geometrically whether a
/// coordinate sits on the dim side of that curve. Pure geometry: no UI, no GTK,
/// no OS calls.
/// </summary>
internal readonly record struct SpotlightCornerSliver(
	SpotlightCorner Corner, double X, double Y, double Radius)
{
	/// <summary>The square's corner the sliver sits in.</summary>
	public SpotlightCorner Corner { get; init; } = Corner;

	/// <summary>The window X of the sliver's left edge.</summary>
	public double X { get; init; } = X;

	/// <summary>The window Y of the sliver's top edge.</summary>
	public double Y { get; init; } = Y;

	/// <summary>The rounded rect's corner radius, equal to the square's extent.</summary>
	public double Radius { get; init; } = Radius;

	/// <summary>The arc's centre: the corner's diagonal neighbour the rounded rect's
	/// rounded corner curves around.</summary>
	public (double X, double Y) ArcCentre => Corner switch
	{
		SpotlightCorner.TopLeft => (X + Radius, Y + Radius),
		SpotlightCorner.TopRight => (X, Y + Radius),
		SpotlightCorner.BottomRight => (X, Y),
		_ => (X + Radius, Y)
	};

	/// <summary>
	/// The square's outer corner at this sliver: the point farthest from
	/// <see cref="ArcCentre"/>, which the rounded corner cuts off.
	/// </summary>
	public (double X, double Y) HoleCorner => Corner switch
	{
		SpotlightCorner.TopLeft => (X, Y),
		SpotlightCorner.TopRight => (X + Radius, Y),
		SpotlightCorner.BottomRight => (X + Radius, Y + Radius),
		_ => (X, Y + Radius)
	};

	/// <summary>
	/// True when this coordinate lies in the part of the square outside this
	/// corner's quarter circle - the dim side of this sliver's arc.
	/// </summary>
	public bool Dims(double x, double y)
	{
		// Points outside the corner square never dim. The edges are inclusive, so the square's
		// border counts as inside.
		if (x < X || x > X + Radius || y < Y || y > Y + Radius) return false;
		var (centreX, centreY) = ArcCentre;
		// For the TopLeft corner with X=0, Y=0 and Radius=10, the centre is (10,10). The point
		// (0,0) is about 14.1 from it, more than 10, so it dims. The point (5,5) is about 7.1
		// away, so it does not.
		var dx = x - centreX;
		var dy = y - centreY;
		// Squared distances avoid a square root. The comparison is strict, so points exactly on
		// the arc do not dim.
		return dx * dx + dy * dy > Radius * Radius;
	}
}
