using System.Text.Json.Serialization;

namespace WoTFileReader.Statistics;


/// <summary>The filter shape the charts share: it says which <see cref="BattleFact"/> rows stay.  A list that is null or empty keeps everything along its axis; a non-empty one keeps only the rows it names.</summary>
public sealed record ChartFilter
{
	/// <summary>What counts as surviving in <see cref="Survival"/>.</summary>
	public const string Survived = "survived";
	/// <summary>What counts as destroyed in <see cref="Survival"/>.</summary>
	public const string Destroyed = "destroyed";

	/// <summary>Nothing filtered.  Shared and immutable, so it's safe to use from anywhere.</summary>
	public static ChartFilter All { get; } = new();

	/// <summary>Who played the battle (<see cref="BattleFact.Player"/>).</summary>
	public IReadOnlyList<string>? Players { get; init; }
	/// <summary>The tank they were in (<see cref="BattleFact.VehicleName"/>).</summary>
	public IReadOnlyList<string>? Vehicles { get; init; }
	/// <summary>The game mode (<see cref="BattleFact.Mode"/>).</summary>
	public IReadOnlyList<string>? Modes { get; init; }
	/// <summary>Lowest tier allowed</summary>
	public int? MinTier { get; init; }
	/// <summary>Highest tier allowed</summary>
	public int? MaxTier { get; init; }
	/// <summary>
	/// Vehicle class (BattleFact.VehicleClass).
	/// </summary>
	public IReadOnlyList<string>? Classes { get; init; }
	/// <summary>
	/// Nation (BattleFact.Nation).
	/// </summary>
	public IReadOnlyList<string>? Nations { get; init; }
	/// <summary>Lowest year allowed, inclusive; <see cref="Normalized"/> folds it into <see cref="FromDate"/>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? FromYear { get; init; }
	/// <summary>Highest year allowed, inclusive; <see cref="Normalized"/> folds it into <see cref="ToDate"/>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? ToYear { get; init; }
	/// <summary>
	/// Map (BattleFact.Map).
	/// </summary>
	public IReadOnlyList<string>? Maps { get; init; }
	/// <summary>win/loss/draw (<see cref="BattleFact.Outcome"/>'s rendering).</summary>
	public IReadOnlyList<string>? Outcomes { get; init; }
	/// <summary><see cref="Survived"/>/<see cref="Destroyed"/> (<see cref="BattleFact.Survived"/>'s rendering).</summary>
	public IReadOnlyList<string>? Survival { get; init; }
	/// <summary>Matchmaking spot (<see cref="BattleFact.Spot"/>'s enum spelled out).</summary>
	public IReadOnlyList<string>? Spots { get; init; }
	/// <summary>Keeps only this many of the newest facts among those that pass every other filter.</summary>
	public int? LastBattles { get; init; }
	/// <summary>First day allowed, inclusive; the time of day is ignored.</summary>
	public DateTime? FromDate { get; init; }
	/// <summary>Last day allowed, inclusive; the time of day is ignored.</summary>
	public DateTime? ToDate { get; init; }

	/// <summary>True when nothing is filtered</summary>
	public bool IsEmpty => Equals(All);

	/// <summary>Whether a fact passes this filter.  All bounds are inclusive; a maximum tier also drops facts without a tier (0).</summary>
	public bool Matches(BattleFact f) =>
		contains(Players, f.Player)
		&& contains(Vehicles, f.VehicleName)
		&& contains(Modes, f.Mode)
		&& (MinTier is not { } lo || f.Tier >= lo)
		&& (MaxTier is not { } hi || (f.Tier > 0 && f.Tier <= hi))
		&& contains(Classes, f.VehicleClass)
		&& contains(Nations, f.Nation)
		&& (FromYear is not { } fromY || f.Date?.Year >= fromY)
		&& (ToYear is not { } toY || f.Date?.Year <= toY)
		&& contains(Maps, f.Map)
		&& contains(Outcomes, f.Outcome.ToString())
		&& contains(Survival, f.Survived is true ? Survived : f.Survived is false ? Destroyed : "")
		&& contains(Spots, f.Spot?.ToString() ?? "")
		&& (FromDate is not { } fromD || f.Date >= fromD.Date)
		&& (ToDate is not { } toD || f.Date < toD.Date.AddDays(1));

	/// <summary>The facts that pass this filter and, when given, <paramref name="also"/>, in input order; with <see cref="LastBattles"/> set only the newest of them stay.</summary>
	public List<BattleFact> Apply(IEnumerable<BattleFact> facts, Func<BattleFact, bool>? also = null)
	{
		// This is materialized once so the count and the second pass don't re-enumerate the
		// source. The extra predicate only runs on facts that already match.
		var kept = facts.Where(f => Matches(f) && (also is null || also(f))).ToList();
		// "Last N" picks the newest dated battles among those kept
		if (LastBattles is not { } n || kept.Count <= n) return kept;
		// Ties on the same date go to the higher ReplayId, so the cut is deterministic. An n of 0
		// or less keeps nothing once any fact passes.
		var newest = kept.Select((f, i) => (f, i))
		                 .Where(x => x.f.Date.HasValue)
		                 .OrderByDescending(x => x.f.Date)
		                 .ThenByDescending(x => x.f.ReplayId)
		                 .Take(n)
		                 .Select(x => x.i)
		                 .ToHashSet();
		// Filtering kept rather than returning newest keeps the input order. Undated facts are
		// dropped once the count exceeds n. For example, with 5 kept, n=3 and one undated, the 3
		// latest dated facts stay.
		return kept.Where((f, i) => newest.Contains(i)).ToList();
	}

	/// <summary>
	/// An equivalent filter where <see cref="FromYear"/>/<see cref="ToYear"/> are folded into <see cref="FromDate"/>/<see cref="ToDate"/> (Jan 1 and Dec 31) wherever those are not already set, and then cleared.  Returned unchanged when no year is set.
	/// </summary>
	public ChartFilter Normalized()
	{
		// Explicit dates win over years. For example, FromYear=2023 with no FromDate gives
		// FromDate 2023-01-01. ToYear=2023 gives 2023-12-31, and Matches takes the whole of that
		// last day.
		if (FromYear is null && ToYear is null) return this;
		return this with
		{
			FromDate = FromDate ?? (FromYear is { } fy ? new DateTime(fy, 1, 1) : null),
			ToDate = ToDate ?? (ToYear is { } ty ? new DateTime(ty, 12, 31) : null),
			FromYear = null,
			ToYear = null,
		};
	}

	/// <summary>The values set along <paramref name="kind"/>'s axis; empty for tier/year/last/date (bounds, not lists).</summary>
	public IReadOnlyList<string> ValuesOf(FilterKind kind) => kind switch
	{
		FilterKind.Player => Players,
		FilterKind.Vehicle => Vehicles,
		FilterKind.Mode => Modes,
		FilterKind.VehicleClass => Classes,
		FilterKind.Nation => Nations,
		FilterKind.Map => Maps,
		FilterKind.Outcome => Outcomes,
		FilterKind.Survival => Survival,
		FilterKind.Spot => Spots,
		_ => null,
	} ?? [];

	/// <summary>A copy narrowed by <paramref name="values"/> along <paramref name="kind"/>'s axis; an empty or null list clears it.  Tier, year, last and date are always cleared.</summary>
	public ChartFilter With(FilterKind kind, IReadOnlyList<string>? values)
	{
		// Duplicates are dropped with first-seen order kept. An empty list becomes null, which
		// compares equal to no list at all.
		var distinct = values is { Count: > 0 } ? values.Distinct().ToList() : null;
		// Bound axes ignore values and are only cleared. Date also clears years, since a year
		// would still narrow dates on its own.
		return kind switch
		{
			FilterKind.Player => this with { Players = distinct },
			FilterKind.Vehicle => this with { Vehicles = distinct },
			FilterKind.Mode => this with { Modes = distinct },
			FilterKind.VehicleClass => this with { Classes = distinct },
			FilterKind.Nation => this with { Nations = distinct },
			FilterKind.Tier => this with { MinTier = null, MaxTier = null },
			FilterKind.Year => this with { FromYear = null, ToYear = null },
			FilterKind.Map => this with { Maps = distinct },
			FilterKind.Outcome => this with { Outcomes = distinct },
			FilterKind.Survival => this with { Survival = distinct },
			FilterKind.Spot => this with { Spots = distinct },
			FilterKind.Last => this with { LastBattles = null },
			FilterKind.Date => this with { FromDate = null, ToDate = null, FromYear = null, ToYear = null },
			_ => this,
		};
	}

	/// <summary>
	/// This clears any axis, bounds included.
	/// </summary>
	public ChartFilter Without(FilterKind kind) => With(kind, null);

	/// <summary>Whether anything is set along <paramref name="kind"/>'s axis; tier, year and date count either bound.</summary>
	public bool Has(FilterKind kind) => kind switch
	{
		FilterKind.Tier => MinTier is not null || MaxTier is not null,
		FilterKind.Year => FromYear is not null || ToYear is not null,
		FilterKind.Last => LastBattles is not null,
		FilterKind.Date => FromDate is not null || ToDate is not null,
		_ => ValuesOf(kind).Count > 0,
	};

	/// <summary>A copy with every member of <see cref="Modes"/> run through <paramref name="map"/>.</summary>
	public ChartFilter MapModes(Func<string, string> map) =>
		Modes is null ? this : this with { Modes = [.. Modes.Select(map)] };

	/// <summary>
	/// A null or empty list keeps every value. Otherwise the match is exact and case-sensitive.
	/// </summary>
	private static bool contains(IReadOnlyList<string>? values, string value) =>
		values is null || values.Count <= 0 || values.Contains(value);

	// lists compare by content, not by reference, so two filters holding the same values are equal
	public bool Equals(ChartFilter? other) =>
		other is not null && same(Players, other.Players) && same(Vehicles, other.Vehicles) && same(Modes, other.Modes)
		&& MinTier == other.MinTier && MaxTier == other.MaxTier && same(Classes, other.Classes) && same(Nations, other.Nations)
		&& FromYear == other.FromYear && ToYear == other.ToYear && same(Maps, other.Maps) && same(Outcomes, other.Outcomes)
		&& same(Survival, other.Survival) && same(Spots, other.Spots) && LastBattles == other.LastBattles && FromDate == other.FromDate && ToDate == other.ToDate;

	/// <summary>Values only — list identity is exactly what equality above must not look at.</summary>
	public override int GetHashCode()
	{
		var hc = new HashCode();
		foreach (var list in new[] { Players, Vehicles, Modes, Classes, Nations, Maps, Outcomes, Survival, Spots })
		{
			// A null list and an empty list both add nothing, which matches same() treating them
			// as equal.
			foreach (var v in list ?? []) hc.Add(v);
			// The separator keeps a value from hashing the same in another slot. Players=["a"]
			// with Vehicles empty hashes differently from Players empty with Vehicles=["a"].
			hc.Add('|');
		}
		// These must be the same scalars that Equals compares. A field compared there but missing
		// here would still hash consistently, but one hashed here and not compared there would
		// not.
		hc.Add(MinTier); hc.Add(MaxTier); hc.Add(FromYear); hc.Add(ToYear); hc.Add(LastBattles); hc.Add(FromDate); hc.Add(ToDate);
		return hc.ToHashCode();
	}

	/// <summary>
	/// Null and empty lists count as equal, so a filter holding only empty lists still counts as
	/// IsEmpty. Otherwise order matters: ["a","b"] and ["b","a"] are not equal.
	/// </summary>
	private static bool same(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
		a is not { Count: > 0 } && b is not { Count: > 0 } || a is not null && b is not null && a.SequenceEqual(b);
}
