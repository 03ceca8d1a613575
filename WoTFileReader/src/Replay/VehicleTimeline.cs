using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// The last reported position of a vehicle and everything needed to build its pose, taken from
/// the absolute movement samples the replay carries.
/// </summary>
public static class VehicleTimeline
{
    /// <summary>
    /// The longest silence a vehicle may have after its last report and still be drawn at that
    /// position, unless it is an ally or is being smoothed towards its next report.
    /// </summary>
    public const float VisibleGap = 1.5f;

    /// <summary>
    /// Turret reports further apart than this are not interpolated; the turret keeps the
    /// direction it was last reported at.
    /// </summary>
    private const float TurretGap = 1f;

    /// <summary>
    /// How far each axle is probed from the hull's centre when the hull is laid on the ground.
    /// </summary>
    private const float GroundProbe = 2.5f;

    /// <summary>
    /// Pose at a time from the last sample at or before it, blended towards the next sample only
    /// when the two are close enough in time and are not a jump. Returns null before the first
    /// sample or for an empty track.
    /// </summary>
    public static VehiclePose? At(ReplayMovement movement, VehicleTrack track, float time, int ownTeam,
        Func<float, float, float>? groundAt = null)
    {
        var samples = track.Samples;
        var index = lastIndex(samples, time);
        if (index < 0)
            return null;

        var before = samples[index];
        var position = before.Position;
        var yaw = before.HullYaw;
        var pitch = before.HullPitch;
        var roll = before.HullRoll;
        // Stays true even when the pair turns out to be a jump, so a jumping vehicle is still
        // counted as visible below.
        var smoothed = index + 1 < samples.Count && samples[index + 1].Time - before.Time <
            PositionSample.GapBetween(in before, samples[index + 1]);
        var coarse = before.Coarse;

        // Across a jump the vehicle holds the earlier sample instead of sliding through the gap.
        if (smoothed && !VehicleLives.IsJump(in before, samples[index + 1]))
        {
            var after = samples[index + 1];
            // The 0.001 floor guards a pair with equal times. Example: samples at 10.0 and 10.4,
            // time 10.1, fraction 0.25.
            var fraction = Math.Clamp((time - before.Time) / Math.Max(0.001f, after.Time - before.Time), 0f, 1f);
            position = Vector3.Lerp(before.Position, after.Position, fraction);
            yaw = LerpAngle(before.HullYaw, after.HullYaw, fraction);
            pitch = LerpAngle(before.HullPitch, after.HullPitch, fraction);
            roll = LerpAngle(before.HullRoll, after.HullRoll, fraction);
            // A blend is coarse when either end is coarse.
            coarse |= after.Coarse;
        }

        // Coarse positions take their height, pitch and roll from the terrain; the sampled pitch
        // and roll are discarded.
        if (coarse && groundAt is not null)
            (position, pitch, roll) = onGround(position, yaw, groundAt);

        // Allies are always visible; a coarse last report may stay silent for 3.5 s instead of
        // VisibleGap.
        var visible = track.Vehicle?.Team == ownTeam || time - before.Time <= (before.Coarse ? PositionSample.CoarseGap : VisibleGap) || smoothed;
        var (turretYaw, gunCode) = turretAndGun(track.TurretSamples, time);

        return new VehiclePose(position, yaw, pitch, roll, turretYaw, visible,
            movement.IsDestroyedAt(track.EntityId, time), gunCode);
    }

    /// <summary>
    /// Pitch, in radians, for a gun property code.
    /// Code 0 is the barrel's maximum elevation, 63 its maximum depression.
    /// </summary>
    public static float GunPitch(float gunCode, double elevation, double depression)
    {
        // Elevation is a negative X rotation (nose up), and the signs of both inputs are ignored.
        // Example: 20° elevation, 8° depression and code 31.5 give about -0.105 rad.
        var up = -(float)(Math.Abs(elevation) * Math.PI / 180.0);
        var down = (float)(Math.Abs(depression) * Math.PI / 180.0);
        return up + (down - up) * Math.Clamp(gunCode, 0f, 63f) / 63f;
    }

    /// <summary>World-space direction the gun is aimed along — the turret's +Z, the barrel's own axis.</summary>
    public static Vector3 GunDirection(in VehiclePose pose, in Armor.VehicleMounting mounting)
    {
        // With no gun code the barrel is level with the turret.
        var pitch = pose.GunCode is { } code
            ? GunPitch(code, mounting.Elevation, mounting.Depression)
            : 0;
        // Row-vector order: gun pitch first, then turret yaw, then hull roll, pitch and yaw.
        var basis = Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateRotationY(pose.TurretYaw) *
            Matrix4x4.CreateRotationZ(pose.HullRoll) * Matrix4x4.CreateRotationX(pose.HullPitch) *
            Matrix4x4.CreateRotationY(pose.HullYaw);
        return Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, basis));
    }

    /// <summary>
    /// Carries a point riding on the barrel into the turret's own frame, rotated about the
    /// gun's pivot. A zero pitch leaves the matrix an identity.
    /// </summary>
    public static Matrix4x4 GunToTurret(float gunPitch, Vector3 gunPivot)
        => Matrix4x4.CreateTranslation(-gunPivot) * Matrix4x4.CreateRotationX(gunPitch) * Matrix4x4.CreateTranslation(gunPivot);

    /// <summary>
    /// The hull's height and lean at a position, from the terrain itself: one contact for the
    /// height and probes ahead, behind and to the sides for the pitch and roll.
    /// </summary>
    private static (Vector3 Position, float Pitch, float Roll) onGround(Vector3 position, float yaw,
        Func<float, float, float> groundAt)
    {
        float height(Vector2 offset) => groundAt(position.X + offset.X, position.Z + offset.Y);
        // Yaw 0 faces +Z; the probe offsets are in the XZ plane, forward then its right-hand
        // perpendicular.
        var forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw)) * GroundProbe;
        var right = new Vector2(forward.Y, -forward.X);
        // Front higher than back gives negative pitch, matching nose-up above. Example: front 0.5
        // above back gives atan2(0.5, 5), about -0.0997.
        var pitch = -MathF.Atan2(height(forward) - height(-forward), 2 * GroundProbe);
        var roll = MathF.Atan2(height(right) - height(-right), 2 * GroundProbe);
        return (position with { Y = groundAt(position.X, position.Z) }, pitch, roll);
    }

    /// <summary>Shortest-arc interpolation between two headings, immune to the ±π seam.</summary>
    public static float LerpAngle(float a, float b, float f)
    {
        // C# % keeps the sign, so a negative delta is lifted into [0, 2π) and then shifted to [-π,
        // π). Example: a 3.0, b -3.0 gives a step of +0.283. The result is not wrapped and may
        // pass ±π.
        var delta = (b - a + MathF.PI) % (MathF.PI * 2);
        if (delta < 0)
            delta += MathF.PI * 2;
        return a + (delta - MathF.PI) * f;
    }

    /// <summary>
    /// Hull-local point: offset by hullPosition, then roll, pitch and yaw, then moved to the pose's
    /// world position.
    /// </summary>
    public static Matrix4x4 HullToWorld(in VehiclePose pose, Vector3 hullPosition)
        => Matrix4x4.CreateTranslation(hullPosition) * Matrix4x4.CreateRotationZ(pose.HullRoll) *
           Matrix4x4.CreateRotationX(pose.HullPitch) * Matrix4x4.CreateRotationY(pose.HullYaw) *
           Matrix4x4.CreateTranslation(pose.Position);

    /// <summary>
    /// Carries a point riding on the turret into the hull's own frame, rotated about the
    /// turret's pivot.
    /// </summary>
    public static Matrix4x4 TurretToHull(float turretYaw, Vector3 turretPivot)
        => Matrix4x4.CreateTranslation(-turretPivot) * Matrix4x4.CreateRotationY(turretYaw) *
           Matrix4x4.CreateTranslation(turretPivot);

    /// <summary>
    /// Before the first turret sample the turret faces yaw 0 with no gun code. Yaw and gun code are
    /// blended only across gaps shorter than TurretGap.
    /// </summary>
    private static (float TurretYaw, float? GunCode) turretAndGun(IReadOnlyList<TurretSample> samples, float time)
    {
        var index = lastIndex(samples, time);
        if (index < 0)
            return (0, null);

        var before = samples[index];
        if (index + 1 < samples.Count && samples[index + 1].Time - before.Time < TurretGap)
        {
            var after = samples[index + 1];
            var fraction = Math.Clamp((time - before.Time) / Math.Max(0.001f, after.Time - before.Time), 0f, 1f);
            return (LerpAngle(before.Yaw, after.Yaw, fraction),
                before.GunCode + (after.GunCode - before.GunCode) * fraction);
        }
        return (before.Yaw, before.GunCode);
    }

    /// <summary>The last sample at or before a time, by binary search.</summary>
    private static int lastIndex(IReadOnlyList<PositionSample> samples, float time)
    {
        // Needs samples sorted by time. Among equal times the last one wins, and the result is -1
        // when every sample is later.
        int low = 0, high = samples.Count - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (samples[mid].Time <= time)
                (found, low) = (mid, mid + 1);
            else
                high = mid - 1;
        }
        return found;
    }

    private static int lastIndex(IReadOnlyList<TurretSample> samples, float time)
    {
        int low = 0, high = samples.Count - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (samples[mid].Time <= time)
                (found, low) = (mid, mid + 1);
            else
                high = mid - 1;
        }
        return found;
    }
}
