/*
 * Map sketch items that can be hit-tested against a point and moved; DistanceTo scales by the
 * given factor, and MovedBy returns a shifted copy.
 */
using System.Numerics;

namespace WoTFileReader.Replay;

public abstract record SketchItem(int Color)
{
	public abstract double DistanceTo(Vector2 point, double scale);

	public abstract SketchItem MovedBy(Vector2 offset);
}

public sealed record SketchStroke(int Color, IReadOnlyList<Vector2> Points) : SketchItem(Color)
{
	public override double DistanceTo(Vector2 point, double scale)
	{
		// One point measures directly; with no points the loop never runs and double.MaxValue is
		// returned.
		if (Points.Count == 1)
			return Vector2.Distance(Points[0], point) * scale;
		double best = double.MaxValue;
		for (int index = 1; index < Points.Count; index++)
			best = Math.Min(best, MapSketch.SegmentDistance(point, Points[index - 1], Points[index]) * scale);
		return best;
	}

	public override SketchItem MovedBy(Vector2 offset) =>
		this with { Points = Points.Select(p => p + offset).ToArray() };
}

public sealed record SketchText(int Color, Vector2 Position, string Text, double Width = 0, double Height = 0) : SketchItem(Color)
{
	public override double DistanceTo(Vector2 point, double scale)
	{
		// The offset is scaled before Width and Height are applied, so the box size is in scaled
		// units; e.g. point 5 right of Position, scale 2, Width 4 gives 6, and points inside the
		// box give 0.
		var delta = (point - Position) * (float)scale;
		double dx = Math.Max(0, Math.Max(-delta.X, delta.X - Width));
		double dy = Math.Max(0, Math.Max(-delta.Y, delta.Y - Height));
		return Math.Sqrt(dx * dx + dy * dy);
	}

	public override SketchItem MovedBy(Vector2 offset) => this with { Position = Position + offset };
}
