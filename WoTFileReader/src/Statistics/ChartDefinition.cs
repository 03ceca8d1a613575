/*
 * A chart's saved settings: what to group by, which value to measure, how to draw and sort it,
 * which battles to filter, and optional split, compare and rolling-window options. Older flat
 * filter fields and a compare-by-chart-name field are still read but left out of JSON when null.
 * Upgrade folds them into ChartFilter objects and clears them, so a saved upgraded chart carries
 * only Filter and CompareFilter.
 */
using System.Text.Json.Serialization;
using WoTFileReader.Localization;

namespace WoTFileReader.Statistics;

public sealed record ChartDefinition
{
	public string Name { get; init; } = Tr.L("Neues Diagramm");
	public StatDimension Dimension { get; init; }
	public StatMetric Metric { get; init; }
	public ChartKind Kind { get; init; }
	public StatSort Sort { get; init; }
	public int Top { get; init; } = 20;
	public int MinBattles { get; init; } = 1;

	private readonly ChartFilter filter = ChartFilter.All;
	/// <summary>
	/// A null assignment becomes ChartFilter.All, so Filter is never null and Upgrade can call it
	/// without checks.
	/// </summary>
	public ChartFilter Filter { get => filter; init => filter = value ?? ChartFilter.All; }

	public bool IncludeWithoutResult { get; init; } = true;

	public StatDimension? SplitBy { get; init; }

	public SplitLayout SplitLayout { get; init; }

	public ChartFilter? CompareFilter { get; init; }

	public CompareLayout CompareLayout { get; init; }

	public ValueMode Values { get; init; }
	public int RollingWindow { get; init; } = 100;
	public StatMetric MetricY { get; init; } = StatMetric.WinRate;

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Player { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Vehicle { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Mode { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? MinTier { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? MaxTier { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? VehicleClass { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Nation { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? FromYear { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? ToYear { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CompareWith { get; init; }

	private bool hasLegacyFilter => Player != null || Vehicle != null || Mode != null || MinTier != null || MaxTier != null || VehicleClass != null || Nation != null || FromYear != null || ToYear != null;

	/// <summary>
	/// Returns this same instance when nothing needs changing, otherwise a copy; byName looks up
	/// another chart by its Name for CompareWith.
	/// </summary>
	public ChartDefinition Upgrade(Func<string, ChartDefinition?> byName)
	{
		if (!hasLegacyFilter && CompareWith == null)
		{
			var normalizedFilter = Filter.Normalized();
			var normalizedCompareFilter = CompareFilter?.Normalized();
			return normalizedFilter == Filter && normalizedCompareFilter == CompareFilter ? this : this with { Filter = normalizedFilter, CompareFilter = normalizedCompareFilter };
		}
		var filter = Filter;
		// Legacy fields apply only while Filter is empty, so a filled Filter wins over them.
		if (hasLegacyFilter && Filter.IsEmpty)
			filter = new ChartFilter { Players = one(Player), Vehicles = one(Vehicle), Modes = one(Mode), MinTier = MinTier, MaxTier = MaxTier, Classes = one(VehicleClass), Nations = one(Nation), FromYear = FromYear, ToYear = ToYear }.Normalized();
		var compare = CompareFilter;
		// A missing target or a CompareWith naming this chart leaves compare null.
		if (CompareWith != null && compare == null && CompareWith != Name)
			if (byName(CompareWith) is { } target)
			{
				// Clearing the target's CompareWith and passing a lookup that finds nothing stops
				// the recursion after one level.
				compare = (target with { CompareWith = null }).Upgrade(_ => null).Filter;
				// A target without players inherits this chart's players, e.g. Player "A" here and
				// target Vehicle "X" give Players ["A"], Vehicles ["X"].
				if (compare.Players == null) compare = compare with { Players = filter.Players };
			}
		// With every legacy field nulled, a second Upgrade call takes the early return.
		return this with
		{
			Filter = filter.Normalized(),
			CompareFilter = compare?.Normalized(),
			Player = null,
			Vehicle = null,
			Mode = null,
			MinTier = null,
			MaxTier = null,
			VehicleClass = null,
			Nation = null,
			FromYear = null,
			ToYear = null,
			CompareWith = null,
		};
	}

	/// <summary>
	/// Turns one value into a one-element list and keeps null as null.
	/// </summary>
	internal static IReadOnlyList<string>? one(string? value)
		=> value == null ? null : [value];
}
