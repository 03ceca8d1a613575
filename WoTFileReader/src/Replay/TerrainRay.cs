using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Ray search against a terrain height function: march along the ray in growing steps until it dips below
/// the surface, then bisect to the crossing. Null when the ray starts under the ground or meets no terrain
/// within the range.
/// </summary>
public static class TerrainRay {
	public static Vector3? Hit(Func<float, float, float> heightAt, Vector3 origin, Vector3 direction,
			float maxDistance = 12000) {
		static bool below(Func<float, float, float> height, Vector3 origin, Vector3 direction, float distance) {
			var probe = origin + direction * distance;
			return probe.Y <= height(probe.X, probe.Z);
		}

		// A zero direction or a start under the ground has no hit.
		if (direction.LengthSquared() < 1e-12f || origin.Y < heightAt(origin.X, origin.Z)) return null;
		direction = Vector3.Normalize(direction);
		var lo = 0f;
		var hi = 1f;
		// Steps grow by 1 m up to 100 m, then by 1% of the distance. Far terrain takes fewer
		// probes.
		while (lo < maxDistance) {
			// The last probe lands exactly on maxDistance.
			var step = Math.Min(hi, maxDistance);
			// Below the surface here: bisect between the last point above and this one.
			if (below(heightAt, origin, direction, step)) {
				var from = lo;
				var reach = step;
				// Sixteen halvings narrow the crossing to 1/65536 of the final interval. The point
				// returned lies at or below the surface.
				for (var i = 0; i < 16; i++) {
					var mid = (from + reach) / 2;
					if (below(heightAt, origin, direction, mid)) reach = mid;
					else from = mid;
				}
				return origin + direction * reach;
			}
			lo = step;
			hi += Math.Max(1f, hi * .01f);
		}
		return null;
	}
}
