using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// A vehicle's hull box, in its own space.
/// </summary>
public readonly record struct VehicleBox(Vector3 Min, Vector3 Max) {
	/// <summary>Whether the point lies inside the box grown by
	/// <paramref name="margin"/> on every side.</summary>
	public bool Contains(Vector3 point, float margin)
		=> point.X >= Min.X - margin && point.X <= Max.X + margin
			&& point.Y >= Min.Y - margin && point.Y <= Max.Y + margin
			&& point.Z >= Min.Z - margin && point.Z <= Max.Z + margin;
}
