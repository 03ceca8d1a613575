/*
 * A labelled statistic value with its battle count and optional bounds, second value, position and
 * parts.
 */
namespace WoTFileReader.Statistics;

public record StatPoint(string Label, double Value, int Battles)
{
	/// <summary>
	/// Bounds and Y values stay NaN unless an initializer sets them.
	/// </summary>
	public double Low { get; init; } = double.NaN;
	public double High { get; init; } = double.NaN;
	public int Units { get; init; }
	public double Y { get; init; } = double.NaN;
	public double YLow { get; init; } = double.NaN;
	public double YHigh { get; init; } = double.NaN;
	public int? Position { get; init; }
	public IReadOnlyList<StatPart>? Parts { get; init; }
}
