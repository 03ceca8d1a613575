using System.Buffers.Binary;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// Hit counts per armour part and outcome: the recorder's direct hits on enemies (the map) and the
/// impacts the recorder received (HP). Packs into 32 bytes.
/// </summary>
public sealed class HitCounts {
	/// <summary>
	/// Part and outcome values must stay within 0..3, since indices are not checked against these
	/// sizes.
	/// </summary>
	public const int Parts = 4, Outcomes = 4;
	// Part-major: the outcome counts of one part lie together.
	private readonly ushort[] counts = new ushort[Parts * Outcomes];

	public int Of(ArmorPart part, ShotOutcome outcome) => counts[(int)part * Outcomes + (int)outcome];
	public int OfPart(ArmorPart part) {
		var sum = 0;
		for (var outcome = 0; outcome < Outcomes; outcome++) sum += counts[(int)part * Outcomes + outcome];
		return sum;
	}
	public int OfOutcome(ShotOutcome outcome) {
		var sum = 0;
		for (var part = 0; part < Parts; part++) sum += counts[part * Outcomes + (int)outcome];
		return sum;
	}
	public int Total {
		get {
			var sum = 0;
			foreach (var count in counts) sum += count;
			return sum;
		}
	}

	public void Add(ArmorPart part, ShotOutcome outcome) {
		ref var cell = ref counts[(int)part * Outcomes + (int)outcome];
		// Counts stop at 65535, so packing into two bytes never wraps.
		if (cell < ushort.MaxValue) cell++;
	}

	// 32 bytes, little-endian: 4 parts, 4 outcomes per part.
	public byte[] Pack() {
		var bytes = new byte[counts.Length * 2];
		// Index part * 4 + outcome sits at bytes 2i and 2i + 1. Part 1, outcome 2 is index 6, at
		// bytes 12 and 13.
		for (var i = 0; i < counts.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), counts[i]);
		return bytes;
	}

	public static HitCounts? Unpack(byte[] bytes) {
		// Any length but 32 gives null.
		if (bytes == null || bytes.Length != Parts * Outcomes * 2) return null;
		var counts = new HitCounts();
		for (var i = 0; i < counts.counts.Length; i++) counts.counts[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(i * 2));
		return counts;
	}

	/// <returns>
	/// The map (the recorder's direct hits on living enemies) and HP (the impacts the recorder received).
	/// </returns>
	public static (HitCounts Map, HitCounts Hp) Read(ReplayMovement movement) {
		var map = new HitCounts();
		var hp = new HitCounts();
		var impacts = movement.Impacts ?? [];
		var recorder = movement.Vehicles.FirstOrDefault(vehicle => vehicle.IsRecorder);
		// Without a recorder or impacts, both counts are empty.
		if (recorder == null || impacts.Count == 0) return (map, hp);
		// Each direct hit pairs with the nearest unpaired impact by the recorder on that target within half
		// a second; an impact is used once.
		var byId = movement.Vehicles.ToDictionary(v => v.EntityId, v => v.Team);
		var paired = new HashSet<ShotImpact>(ReferenceEqualityComparer.Instance);
		foreach (var result in movement.ShotResults ?? []) {
			foreach (var hit in result.Hits) {
				// A target missing from the vehicle list reads as the default team.
				if (!hit.Direct || hit.TargetWasDead || byId.GetValueOrDefault(hit.Target) == recorder.Team) continue;
				ShotImpact? landing = null;
				foreach (var candidate in impacts) {
					// Impacts must be in time order. The scan stops at the first one more than
					// half a second after the shot.
					if (candidate.Time > result.Time + .5f) break;
					if (candidate.Time < result.Time - .5f || candidate.Attacker != recorder.EntityId
							|| candidate.Target != hit.Target || paired.Contains(candidate)) continue;
					// On equal distance the earlier impact in the list wins.
					if (landing == null || Math.Abs(candidate.Time - result.Time) < Math.Abs(landing.Time - result.Time))
						landing = candidate;
				}
				if (landing == null) continue;
				paired.Add(landing);
				// The part comes from the impact, the outcome from the shot result.
				map.Add(MainPoint(landing).Part, hit.Outcome);
			}
		}
		foreach (var impact in impacts) {
			if (impact.Target != recorder.EntityId) continue;
			hp.Add(MainPoint(impact).Part, OutcomeOf(impact));
		}
		return (map, hp);
	}

	/// <summary>The most severe point of the impact; of equals, the last.</summary>
	public static ImpactPoint MainPoint(ShotImpact impact) {
		// Points must not be empty.
		var main = impact.Points[0];
		foreach (var point in impact.Points)
			if (severity(point.Effect) >= severity(main.Effect)) main = point;
		return main;

		static int severity(HitEffect effect) => effect switch {
			HitEffect.Pierced => 5,
			HitEffect.PiercedDeviceDamaged => 4,
			HitEffect.CriticalHit => 3,
			HitEffect.NotPierced => 2,
			HitEffect.IntermediateRicochet or HitEffect.Ricochet => 1,
			_ => 0,
		};
	}

	/// <summary>The outcome of an impact: damage dealt means pierced; without a damage figure, the main
	/// point's effect decides.</summary>
	public static ShotOutcome OutcomeOf(ShotImpact impact) {
		var main = MainPoint(impact);
		// With Damage 0, even a Pierced point falls through to the ricochet and not-pierced
		// checks. On the chassis, a critical or device-damaged point without a damage figure falls
		// through as well.
		if (impact.Damage is > 0) return ShotOutcome.Pierced;
		if (impact.Damage == null && (main.Effect == HitEffect.Pierced
				|| ((main.Effect == HitEffect.CriticalHit || main.Effect == HitEffect.PiercedDeviceDamaged)
					&& main.Part != ArmorPart.Chassis))) return ShotOutcome.Pierced;
		return withoutDamage(main);
	}

	/// <summary>
	/// A ricochet point counts as a ricochet whatever its effect. Anything other than NotPierced
	/// counts as no armour hit.
	/// </summary>
	private static ShotOutcome withoutDamage(ImpactPoint point) => point.IsRicochet
		? ShotOutcome.Ricochet
		: point.Effect == HitEffect.NotPierced ? ShotOutcome.NotPierced : ShotOutcome.NoArmorHit;
}
