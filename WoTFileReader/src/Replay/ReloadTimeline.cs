namespace WoTFileReader.Replay;

/// <summary>
/// A player's reload timeline: <c>(load start, load end, total)</c>, the moment
/// of every magazine change, and the ETA of the shell currently being loaded.
/// From the measured <c>reloadTime</c> of <c>onGunReload</c> changes, or — for
/// vehicles whose replay doesn't record it — estimated from the shots fired
/// against the visible gun's table.
/// </summary>
public sealed class ReloadTimeline
{
	/// <summary><c>remaining</c> values at or below this are the "reload finished" signal.</summary>
	private const float ReadyBelow = 0.001f;
	/// <summary>Relative slack when matching a load against the gun's intra-clip time.</summary>
	private const float IntraClipTolerance = 0.15f;
	/// <summary>A reload speed ratio this close to 1 is treated as unchanged.</summary>
	private const float SameSpeed = 0.05f;
	/// <summary>A shell due this soon after a shot counts as already loaded for that shot.</summary>
	private const float ArrivalSlack = 0.1f;
	/// <summary>Two shots closer together than this belong to one salvo.</summary>
	private const float SalvoGap = 0.05f;
	/// <summary>Slack on top of the burst interval within which a shot still belongs to the same burst.</summary>
	private const float BurstGapSlack = 0.3f;

	/// <summary><c>(start, end, total)</c> of each load the bar shows.</summary>
	private readonly List<(float Start, float End, float Total)> loads = [];
	/// <summary><c>(time, loaded shells)</c> at every change — the source of truth for rapid guns and the basis of estimated-load arrivals.</summary>
	private readonly List<(float At, int Shells)> magazine = [];
	/// <summary><c>(start, end, shell ready at, total)</c> of each single-shell load of an auto-reloading magazine.</summary>
	private readonly List<(float Start, float End, float ShellEnd, float ShellTotal)> shellLoads = [];

	private readonly bool measured;
	private int? clipSize;
	/// <summary>Whether the gun is a dual gun.</summary>
	private bool dualGun;

	private ReloadTimeline(bool measured, int? clipSize) {
		this.measured = measured;
		this.clipSize = clipSize;
	}

	/// <summary>
	/// Builds the timeline the way the controls enter it: <paramref name="changes"/>
	/// are every <c>(seconds after battle start, remaining, total)</c> the provider
	/// reported, in order. <paramref name="shots"/> are the player's shot times;
	/// <paramref name="gun"/> is <c>null</c> when the visible gun is unknown.
	/// </summary>
	public static ReloadTimeline Measured(IReadOnlyList<GunReloadChange> changes, IEnumerable<float> shots, GunReloadSpec? gun) {
		// A clip is only assumed if some reported total matches the intra-clip time within 15%.
		// Otherwise clipSize is null and no bubble is shown.
		GunReloadSpec? salvoGun = gun is { ClipSize: > 1, IntraClip: > 0f }
			&& changes.Any(c => Math.Abs(c.Total - gun.IntraClip) <= gun.IntraClip * IntraClipTolerance)
			? gun : null;
		if (salvoGun is { AutoReload: true }) {
			return measuredAutoReload(changes, shots, salvoGun);
		}
		var timeline = new ReloadTimeline(true, salvoGun?.ClipSize);
		var magazine = salvoGun?.ClipSize ?? 0;
		var lastTotal = 0f;
		// At equal times shots sort before changes because a shot has no item and ranks 0. A shot
		// therefore spends its shell before the reload it triggered is read.
		var seq = changes.Select(c => (Time: c.Time, Item: (GunReloadChange?)c))
			.Concat(shots.Select(t => (Time: t, Item: (GunReloadChange?)null)))
			.OrderBy(s => s.Time)
			.ThenBy(s => s.Item.HasValue ? 1 : 0);
		foreach ((float time, GunReloadChange? item) in seq) {
			if (item is not { } change) {
				// A count of 0 is read as a fresh full clip before spending one shell. For
				// example, a clip of 4 gives 3. Without a salvo gun the count runs 1 to 0 and is
				// never recorded.
				magazine = magazine > 0 ? magazine - 1 : (salvoGun?.ClipSize ?? 1) - 1;
				if (salvoGun is not null) {
					timeline.magazine.Add((time, magazine));
				}
				continue;
			}
			if (change.Remaining > ReadyBelow) {
				timeline.cutLast(time);
				timeline.loads.Add((time, time + change.Remaining, change.Total));
				lastTotal = change.Total;
				continue;
			}
			timeline.cutLast(time);
			// Only a load longer than the intra-clip time plus 15% counts as a full reload. For
			// example, an intra-clip time of 2 s gives a threshold of 2.3 s. Shorter loads leave
			// the count as it was.
			if (salvoGun is not null && lastTotal > salvoGun.IntraClip * (1f + IntraClipTolerance)) {
				magazine = salvoGun.ClipSize;                               // a full reload
			}
			lastTotal = 0f;
			if (salvoGun is not null) {
				timeline.magazine.Add((time, magazine));
			}
		}
		return timeline;
	}

	private static ReloadTimeline measuredAutoReload(IReadOnlyList<GunReloadChange> changes, IEnumerable<float> shots, GunReloadSpec gun) {
		var longest = gun.IntraClip * (1f + IntraClipTolerance);
		// These are fresh loads (remaining about equal to total) that run longer than one shell.
		// Their totals are sorted so that the middle one can serve as the median.
		var starts = changes.Where(c => c.Remaining > longest && c.Remaining >= c.Total - ReadyBelow).Select(c => c.Total).Order().ToList();
		var timeline = new ReloadTimeline(true, gun.ClipSize) { dualGun = gun.DualGun };
		// This is the most frequent finished long total, rounded to 0.01 s. A tie goes to the
		// smaller key, and the result is 0 when there is none.
		var nominalInner = changes.Where(c => c.Remaining <= ReadyBelow && c.Total > longest).GroupBy(c => MathF.Round(c.Total, 2)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault();
		// For example, a median full load of 10 s against a table time of 8 s gives a scale of
		// 1.25. With no data the scale stays 1.
		var scale = gun.DualGun ? nominalInner > 0 && gun.Reload > 0 ? nominalInner / gun.Reload : 1f : starts.Count > 0 && gun.ShellTime(gun.ClipSize) > 0f ? starts[starts.Count / 2] / gun.ShellTime(gun.ClipSize) : 1f;
		var speed = 1f;
		// The lambda captures the variable speed, not its value, so each later shell time uses
		// whatever speed is current when that load starts.
		Refill refill = new(timeline, missing => gun.ShellTime(missing) * scale * speed, gun.ClipSize, gun.SalvoLock);
		var seq = changes.Select(c => (Time: c.Time, Item: (GunReloadChange?)c))
			.Concat(shots.Select(t => (Time: t, Item: (GunReloadChange?)null)))
			.OrderBy(s => s.Time)
			.ThenBy(s => s.Item.HasValue ? 1 : 0);
		foreach ((float time, GunReloadChange? item) in seq) {
			if (item is not { } change) {
				refill.Shot(time);
				continue;
			}
			timeline.cutLast(time);
			if (change.Remaining <= ReadyBelow && change.Total > longest && nominalInner > 0) {
				var r = change.Total / nominalInner;
				var next = Math.Abs(r - 1f) < SameSpeed ? 1f : r;           // within 5%: noise, not a changed reload speed
				if (next != speed) {
					// This passes the ratio to the current speed, not to 1, because the running
					// load was already scaled by the old speed.
					refill.Rescale(time, next / speed);
					speed = next;
				}
			}
			if (change.Remaining > ReadyBelow) {                           // a new load starts.
				timeline.loads.Add((time, time + change.Remaining, change.Total));
				// The threshold follows the speed, so a slowed intra-clip load is not taken for an
				// empty magazine.
				if (change.Total > longest * speed) {
					refill.Empty(time, change.Remaining, change.Total);
				}
				else if (refill.Shells == 0) {
					refill.Arrived(time);
				}
			}
			else if (refill.Shells == 0) {
				refill.Arrived(time);
			}
		}
		refill.Finish();
		return timeline;
	}

	/// <summary>
	/// No replay field for the player's own reload: estimate from the player's
	/// physical shots using the gun table of the item they were firing at the
	/// time (<paramref name="gunAt"/>).
	/// </summary>
	public static ReloadTimeline Estimated(IEnumerable<float> shots, Func<float, GunReloadSpec?> gunAt) {
		int? clipSize = null;
		GunReloadSpec? prevGun = null;
		Refill? refill = null;
		ReloadTimeline timeline = new(false, null);
		var loaded = 0;
		var shotsInBurst = 0;
		var lastShotAt = float.NegativeInfinity;
		var lastLoadEnd = float.NegativeInfinity;
		foreach (var time in shots.Order()) {
			if (gunAt(time) is not { Reload: > 0f } gun) {
				continue;
			}
			timeline.cutLast(time);
			if (prevGun is null || !sameGun(prevGun, gun)) {                 // gun switch: the previous magazine estimate is void.
				refill?.Finish(time);
				prevGun = gun;
				clipSize = gun.ClipSize;
				loaded = gun.ClipSize;
				// Only auto-reloading guns with more than one shell are tracked shell by shell.
				refill = !gun.AutoReload || gun.ClipSize <= 1 ? null : new Refill(timeline, gun.ShellTime, gun.ClipSize, gun.SalvoLock);
				timeline.dualGun = gun.DualGun;
			}
			if (refill is not null) {
				refill.Shot(time);
				var end = refill.Shells > 0 ? time + gun.IntraClip : refill.LoadEnd;
				timeline.loads.Add((time, end, end - time));
				continue;
			}
			if (gun.ExtraShotPenalty > 0f && float.IsFinite(lastLoadEnd)) {
				// a shot before the penalised load finished replaces the estimate after it.
				if (time < lastLoadEnd) {
					timeline.dropAfter(time);
					// The cut above shortened this full reload to the current shot, so it gets its
					// full length back.
					if (timeline.loads.Count > 0 && timeline.loads[^1].Total == gun.Reload) {
						var last = timeline.loads[^1];
						last.End = timeline.loads[^1].Start + gun.Reload;
						timeline.loads[^1] = last;
					}
					// Here time < lastLoadEnd, so the end is lastLoadEnd plus the penalty. For
					// example, 12 + 3 gives 15.
					var end = Math.Max(lastLoadEnd, time) + gun.ExtraShotPenalty;
					timeline.loads.Add((time, end, end - time));
					timeline.magazine.Add((time, 0));
					timeline.magazine.Add((end, gun.ClipSize));
					loaded = gun.ClipSize;
					lastLoadEnd = float.NegativeInfinity;
					lastShotAt = time;
					continue;
				}
				loaded = gun.ClipSize;                                      // the load was the clip's last shell and it completed
				lastLoadEnd = float.NegativeInfinity;
			}
			if (gun.ClipSize > 1 && loaded < gun.ClipSize && time - lastShotAt >= gun.Reload) {
				loaded = gun.ClipSize;                                  // long enough since the last shot for a full reload
			}
			// The continue skips the lastShotAt update, so lastShotAt stays at the first shot of
			// the salvo and no extra shell is spent.
			if (gun.TwinReload > 0f && time - lastShotAt < SalvoGap && timeline.loads.Count > 0)
			// second shot of a twin salvo: the last load becomes the twin reload
			// counted from the first shot.
			{
				timeline.loads[^1] = (lastShotAt, lastShotAt + gun.TwinReload, gun.TwinReload);
				continue;
			}
			--loaded;
			var clipEnds = loaded <= 0;
			// a shot within the burst interval (plus slack) of the previous one
			// belongs to the same burst.
			shotsInBurst = time - lastShotAt > gun.IntraBurst + BurstGapSlack ? 1 : shotsInBurst + 1;
			lastShotAt = time;
			var inBurst = gun.BurstSize > 1 && shotsInBurst < gun.BurstSize;
			// The end of a clip outranks the burst interval, which outranks the intra-clip time.
			var load = clipEnds ? gun.Reload : inBurst ? gun.IntraBurst : gun.IntraClip;
			timeline.loads.Add((time, time + load, load));
			if (gun.ClipSize > 1) {
				timeline.magazine.Add((time, loaded));
				if (clipEnds) {
					timeline.magazine.Add((time + load, gun.ClipSize));
				}
			}
			if (gun.ExtraShotPenalty > 0f && loaded == 1 && gun.ClipSize > 1) {
				// one shell left: the full reload follows once it is loaded.
				var start = time + load;
				lastLoadEnd = start + gun.Reload;
				timeline.loads.Add((start, lastLoadEnd, gun.Reload));
				timeline.magazine.Add((lastLoadEnd, gun.ClipSize));
			}
			if (clipEnds) {
				loaded = gun.ClipSize;
			}
		}
		refill?.Finish();
		// This takes the last gun seen. Single-shot guns get null and so show no bubble.
		timeline.clipSize = clipSize is > 1 ? clipSize : null;
		return timeline;
	}

	/// <summary><see cref="GunReloadSpec"/> equality, but sequence-wise — the record's
	/// own equality compares the shell-time arrays by reference.</summary>
	private static bool sameGun(GunReloadSpec a, GunReloadSpec b)
		=> a.Reload == b.Reload && a.IntraClip == b.IntraClip && a.ClipSize == b.ClipSize && a.SalvoLock == b.SalvoLock
			&& a.DualGun == b.DualGun && a.BurstSize == b.BurstSize && a.IntraBurst == b.IntraBurst && a.TwinReload == b.TwinReload
			&& a.ExtraShotPenalty == b.ExtraShotPenalty
			&& (a.ShellTimes ?? []).SequenceEqual(b.ShellTimes ?? []);

	/// <summary>Removes loads and magazine entries after <paramref name="time"/>: estimates a later shot disproved.</summary>
	private void dropAfter(float time) {
		loads.RemoveAll(l => l.Start > time);
		magazine.RemoveAll(m => m.At > time);
	}

	/// <summary>Next observation supersedes the previous reload: the last load, if still open, ends at <paramref name="time"/>.</summary>
	private void cutLast(float time) {
		if (loads.Count > 0 && loads[^1].End > time) {
			loads[^1] = loads[^1] with { End = time };
		}
	}

	/// <summary>Whether the player is still loading at <paramref name="time"/>, the time left, and the clip-size bubble. Gunless loads have no bubble.</summary>
	public ReloadState? At(float time) {
		// Requires loads to ascend by start time.
		var i = lastAtOrBefore(loads.Count, i => loads[i].Start, time);
		if (i < 0) {
			return null;
		}
		var (_, end, total) = loads[i];
		int? magazine = null;
		if (clipSize != null) {
			var m = lastAtOrBefore(this.magazine.Count, i => this.magazine[i].At, time);
			// Before the first magazine entry the clip is taken as full.
			magazine = m < 0 ? clipSize : this.magazine[m].Shells;
		}
		float? shell = null;
		var shellTotal = 0f;
		var s = lastAtOrBefore(shellLoads.Count, i => shellLoads[i].Start, time);
		if (s >= 0 && shellLoads[s].End > time) {                            // the shell being loaded right now.
			shell = shellLoads[s].ShellEnd - time;
			shellTotal = shellLoads[s].ShellTotal;
		}
		return new(Math.Max(0f, end - time), total, measured, magazine, clipSize, shell, shellTotal, dualGun && clipSize != null);
	}

	/// <summary>Index of the last entry whose time is <c>&lt;= time</c>, by binary search; -1 if there is none. Entries ascend in time.</summary>
	internal static int lastAtOrBefore(int count, Func<int, float> timeOf, float time) {
		// For example, with times [1, 3, 5], a time of 4 gives 1, a time of 0.5 gives -1, and
		// equal times yield the last match.
		int lo = 0, hi = count - 1, hit = -1;
		while (lo <= hi) {
			var mid = (lo + hi) / 2;
			if (timeOf(mid) <= time) {
				hit = mid;
				lo = mid + 1;
			}
			else {
				hi = mid - 1;
			}
		}
		return hit;
	}

	/// <summary>Start times of loads longer than <paramref name="longerThan"/> — the tick marks for rapid guns' magazine reloads. Empty for estimated timelines.</summary>
	public IReadOnlyList<float> MagazineReloads(float longerThan)
		=> measured && longerThan > 0f ? loads.Where(l => l.Total > longerThan).Select(l => l.Start).ToList() : [];

	/// <summary>
	/// Tracks an auto-reloading magazine shell by shell: every shot spends a
	/// shell and starts the next shell's load, every finished load adds a shell
	/// back, and each change is written into the timeline's magazine and shell
	/// loads.
	/// </summary>
	private sealed class Refill(ReloadTimeline timeline, Func<int, float> shellTime, int clip, float salvoLock = 0f) {
		public int Shells { get; private set; } = clip;
		public float LoadEnd => loadEnd;

		private float loadEnd = float.PositiveInfinity;
		private float lastShot = float.NegativeInfinity;

		/// <summary>One more shell spent; the next shell's load starts, with the salvo lock added for a shot right after another.</summary>
		public void Shot(float time) {
			// For example, a shell due at 5.05 with a shot at 5.0 is landed at 5.0, before the
			// shot spends it. An infinite loadEnd never passes this test.
			if (loadEnd - time < ArrivalSlack)                               // a shell due this soon counts as loaded.
			{
				loadEnd = Math.Min(loadEnd, time);
			}
			advanceTo(time);
			// This is floored at 0, so a shot on an empty magazine still restarts the load without
			// going negative.
			@set(time, Math.Max(0, Shells - 1));
			var twinned = time - lastShot < SalvoGap;
			lastShot = time;
			// Shell times are looked up by the number of missing shells. For example, with a clip
			// of 3 and 2 left after the shot, the index is 1.
			start(time, shellTime(clip - Shells) + (twinned ? salvoLock : 0f));
		}

		/// <summary>The magazine ran dry with the reload shown.</summary>
		public void Empty(float time, float remaining, float total) {
			advanceTo(time);
			@set(time, 0);
			start(time, remaining, total);
		}

		/// <summary>A load finished while the magazine was thought empty: one shell is in and the next load starts.</summary>
		public void Arrived(float time) {
			advanceTo(time);
			if (Shells <= 0) {
				@set(time, 1);
				start(time, shellTime(clip - 1));
			}
		}

		/// <summary>A changed reload speed: the running shell load restarts scaled by <paramref name="factor"/>.</summary>
		public void Rescale(float time, float factor) {
			advanceTo(time);
			if (float.IsFinite(loadEnd)) {
				var shell = timeline.shellLoads[^1];
				start(time, (loadEnd - time) * factor, shell.ShellTotal * factor);
			}
		}

		/// <summary>Ends the run (a gun switch or the end), landing every load completed by <paramref name="time"/>.</summary>
		public void Finish(float time = float.MaxValue) {
			advanceTo(time);
			cut(time);
		}

		private void advanceTo(float time) {
			// Each landed shell starts the next load at the previous end, not at time. This lets
			// one call catch up several shells.
			while (loadEnd <= time) {
				var end = loadEnd;
				loadEnd = float.PositiveInfinity;
				timeline.magazine.Add((end, ++Shells));
				if (Shells < clip) {
					start(end, shellTime(clip - Shells));
				}
			}
		}

		private void @set(float time, int shells) {
			Shells = shells;
			timeline.magazine.Add((time, shells));
		}

		private void start(float time, float total) => start(time, total, total);

		private void start(float time, float remaining, float total) {
			// Only one shell load is ever open, and it is closed before the next one is added.
			cut(time);
			// A zero or negative shell time leaves loadEnd infinite. Without this check, advanceTo
			// could loop forever at one instant.
			if (remaining > 0f && Shells < clip) {
				timeline.shellLoads.Add((time, time + remaining, time + remaining, total));
				loadEnd = time + remaining;
			}
			else {
				loadEnd = float.PositiveInfinity;
			}
		}

		private void cut(float time) {                                       // the only open shell load, cut where the run shifts or stops.
			if (timeline.shellLoads.Count > 0 && timeline.shellLoads[^1].End > time) {
				timeline.shellLoads[^1] = timeline.shellLoads[^1] with { End = time };
			}
			// This always clears loadEnd, even when no load was open.
			loadEnd = float.PositiveInfinity;
		}
	}
}
