using System.Collections.Generic;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// One timed sample of a vehicle's movement: position in 3D game space plus
/// hull yaw, pitch and roll.
/// </summary>
public readonly record struct PositionSample(
    float Time, Vector3 Position, float HullYaw = 0f, float HullPitch = 0f, float HullRoll = 0f,
    // True when this sample came from a SnapShot fallback, i.e. the track is
    // only as accurate as a periodic re-sync sample.
    bool Coarse = false)
{
    // Worst gap between two time-adjacent samples still considered "near". For a
    // normal track 1.5s is generous — but a track that fell back to SnapShot has
    // only one sample per snapshot period, so two adjacent snapshot samples are
    // almost always >1.5s apart and would otherwise read as stale.
    public const float CoarseGap = 3.5f;

    // Largest allowed gap between the two samples: CoarseGap when either of
    // them is coarse, 1.5s otherwise.
    public static float GapBetween(in PositionSample a, in PositionSample b)
        => a.Coarse || b.Coarse ? CoarseGap : 1.5f;
}

/// <summary>
/// One turret-yaw sample of a vehicle (see <see cref="VehicleTrack.Turret"/>).
/// `Yaw` is the turret heading, `GunCode` the gun slot the sample belongs to.
/// </summary>
public readonly record struct TurretSample(float Time, float Yaw, byte GunCode = 0);

/// <summary>
/// A vehicle's movement track plus its static description.
/// <see cref="Samples"/> is ordered by Time.
/// </summary>
public sealed record VehicleTrack(int EntityId, ReplayVehicle Vehicle, IReadOnlyList<PositionSample> Samples,
    // Every turret sample for this vehicle, time-ordered. Null when none
    // were recorded.
    IReadOnlyList<TurretSample>? Turret = null)
{
    /// <summary>
    /// Callers can enumerate this without a null check. When Turret is null it reads as an empty
    /// list, so a vehicle with no recorded turret samples looks the same as one with an empty list.
    /// Read Turret directly only where those two cases must be told apart.
    /// </summary>
    public IReadOnlyList<TurretSample> TurretSamples => Turret ?? [];
}

/// <summary>One entity's tank spawned at this time.</summary>
public readonly record struct TankSpawn(float Time, int TankId);

/// <summary>One entity's tank went to 0 HP at <see cref="Died"/> and stayed there until <see cref="Respawned"/>.</summary>
public readonly record struct DeadInterval(float Died, float Respawned);
