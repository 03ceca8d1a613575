using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// Gun heat over time, built from shot times: each shot adds its heat; heat holds through the cooling
/// delay and then drains linearly. A shot that brings the heat to the limit locks the gun for the
/// overheat duration. LockedShots counts shots fired while the gun was locked.
/// </summary>
public sealed class HeatTimeline {
	private readonly OverheatSpec spec;
	// Shot time, heat after the shot, and whether the shot locked the gun.
	private readonly List<(float Time, float Heat, bool Locked)> steps = [];
	private const float Epsilon = .0001f; // Tolerance for heat reaching the limit.

	private HeatTimeline(OverheatSpec spec) => this.spec = spec;

	public int LockedShots { get; private set; }

	public static HeatTimeline From(IEnumerable<float> shots, OverheatSpec spec) {
		var timeline = new HeatTimeline(spec);
		// Shots must be in time order, because each one builds on the heat At finds at its time. A
		// duplicate time adds to the heat of the first shot.
		foreach (var time in shots.Order()) {
			var state = timeline.At(time);
			var heat = (state.Overheated ? 0 : state.Heat) + (float)spec.HeatPerShot;
			// A shot into a lock starts from cold; reaching the limit caps the heat at 1 and locks the gun.
			var locks = heat >= 1 - Epsilon;
			timeline.steps.Add((time, locks ? 1 : heat, locks));
			if (state.Overheated) timeline.LockedShots++;
		}
		return timeline;
	}

	public HeatState At(float time) {
		// The last shot at or before the time. Before the first shot the gun is cold.
		var i = ReloadTimeline.lastAtOrBefore(steps.Count, i => steps[i].Time, time);
		if (i < 0) return new HeatState(0, false, 0);
		var (shotTime, heat, overheated) = steps[i];
		var elapsed = time - shotTime;
		if (overheated) {
			// Locked: the heat falls to zero over the overheat duration. A spec without a duration
			// gives no lock rather than a division by zero.
			var total = (float)spec.OverheatDuration;
			if (elapsed >= total || total <= 0) return new HeatState(0, false, 0);
			// With a 10 s duration and 4 s elapsed, the heat is 0.6 with 6 s left.
			return new HeatState(1 - elapsed / total, true, total - elapsed);
		}
		// The heat holds through the cooling delay, then drains at the cooling rate.
		var coolingPart = elapsed - (float)spec.CoolingDelay;
		// Without a cooling time the heat drains 1 per second. With heat 0.6, delay 2 and cooling
		// time 5, the heat at 4.5 s is 0.6 - 2.5 / 5 = 0.1.
		var factor = spec.CoolingTime > 0 ? 1f / (float)spec.CoolingTime : 1f;
		var cooled = coolingPart > 0 ? Math.Max(0, heat - coolingPart * factor) : heat;
		return new HeatState(cooled, false, 0);
	}
}
