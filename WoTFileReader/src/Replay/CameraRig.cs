/*
 * Picks where a replay view camera sits and where it looks for one vehicle at one time. Compute
 * uses the recorded camera pose when the recording was watching that vehicle and the requested
 * mode fits. Otherwise it builds a scope view from the gun pivot, or a chase view behind and above
 * a point over the hull that is kept above the terrain. Both built views share gunPosition and
 * lookDirection, which aim at the recorded target or else along the gun.
 */
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>Blickort und -stellung einer Ansicht; <c>HideVehicle</c> blendet das Fahrzeug in der Zielansicht aus.</summary>
public readonly record struct CameraRigResult(CameraPose Pose, bool HideVehicle);

/// <summary>Die Blickpunkt- und Stellungswahl der Ansichten des Abspielgeräts.</summary>
public static class CameraRig
{
    // Ob die aufgezeichnete Kamera zum Zeitpunkt dieses Fahrzeug zeigt.
    public static bool RecordedCameraFor(ReplayMovement movement, VehicleTrack track, float time)
    {
        // A null result, from either no view record or no viewpoint at that time, falls through to
        // the recorder check on the next line.
        int? watched = movement.View?.ViewpointAt(time);
        return watched.HasValue ? watched.Value == track.EntityId : track.Vehicle?.IsRecorder == true;
    }

    /// <summary>Das zum Zeitpunkt betrachtete Fahrzeug, falls aufgezeichnet.</summary>
    public static int? WatchedVehicle(ReplayMovement movement, float time)
        => movement.View?.ViewpointAt(time);

    public static bool IsScopeMode(string mode) => mode is "sniper" or "dualgun" or "twinGun";

    /// <summary>
    /// Compares the tangent of half the view angle with that of the 0.93 default view, capped at 1;
    /// a view angle of 0.465 gives about 0.237 / 0.502 ≈ 0.47.
    /// </summary>
    public static float MarkerShrink(float fov) => MathF.Min(1f, MathF.Tan(fov / 2f) / MathF.Tan(0.465f));

    /// <summary>Blickort und -stellung für die gewählte Ansicht; <c>null</c> ohne Ansicht.</summary>
    public static CameraRigResult? Compute(CameraViewMode mode, ReplayMovement movement, VehicleTrack track, in VehiclePose pose,
        float time, in VehicleMounting mounting, float thirdDistance, float scopeZoom,
        Func<float, float, float> heightAt, Func<Vector3, Vector3, Vector3, Vector3>? avoid = null)
    {
        if (mode == CameraViewMode.None) return null;

        // When the recording was watching another vehicle, view stays null, so aim is null too and
        // the built views follow the gun direction.
        var view = RecordedCameraFor(movement, track, time) ? movement.View : null;
        var gun = gunPosition(in pose, in mounting);
        var aim = view?.AimAt(time);

        if (view is not null)
        {
            var recorded = view.CameraAt(time, pose.Position);
            if (recorded is { } cam)
            {
                string theirMode = view.ModeAt(time);
                // Player mode takes any recorded pose, while Scope takes it only if the recording
                // was itself in a scope mode; the vehicle is hidden exactly when that recorded
                // mode is a scope mode.
                if (mode == CameraViewMode.Player || (mode == CameraViewMode.Scope && IsScopeMode(theirMode)))
                    return new CameraRigResult(cam, IsScopeMode(theirMode));
            }
        }

        if (mode == CameraViewMode.Scope)
        {
            var look = lookDirection(gun, aim, in pose, in mounting);
            // Zoom below 1 counts as 1, so zoom 4 narrows the view angle from 0.93 to 0.2325.
            return new CameraRigResult(new CameraPose(gun, FromForward(look), 0.93f / MathF.Max(1f, scopeZoom)), true);
        }

        var head = pose.Position + HeadOffset;
        var l = lookDirection(head, aim, in pose, in mounting);
        // With thirdDistance 10 the camera sits 10 units back along the look direction and 3 units
        // higher.
        var pos = head - l * thirdDistance + new Vector3(0, thirdDistance * ThirdPersonRise, 0);
        // Runs before avoid, so the avoid callback receives a position already above the terrain.
        pos.Y = MathF.Max(pos.Y, heightAt(pos.X, pos.Z) + EyeClearance);
        if (avoid is not null) pos = avoid(head, pos, l);
        return new CameraRigResult(new CameraPose(pos, FromForward(l), 0.93f), false);
    }

    // Punkt in festem Abstand in Schussrichtung vor dem Rohrdrehpunkt.
    public static Vector3 GunPoint(in VehiclePose pose, in VehicleMounting mounting)
        => gunPosition(in pose, in mounting) + VehicleTimeline.GunDirection(in pose, in mounting) * GunPointDistance;

    public static Quaternion FromForward(Vector3 forward)
    {
        float yaw = MathF.Atan2(forward.X, forward.Z);
        // The clamp keeps Asin defined when a slightly unnormalized vector has a Y just beyond ±1;
        // forward (0, 0, 1) gives yaw 0 and pitch 0.
        float pitch = -MathF.Asin(Math.Clamp(forward.Y, -1f, 1f));
        return Quaternion.CreateFromYawPitchRoll(yaw, pitch, 0f);
    }

    private static Vector3 lookDirection(Vector3 from, AimSample? aim, in VehiclePose pose, in VehicleMounting mounting)
    {
        // A target within 3 units of the start point would give a tiny or zero vector to
        // normalize, so the gun direction is used instead.
        if (aim is { } a && Vector3.Distance(a.Target, from) > MinTargetDistance)
            return Vector3.Normalize(a.Target - from);
        return VehicleTimeline.GunDirection(in pose, in mounting);
    }

    // Rohrdrehpunkt in Weltkoordinaten: über Turmdrehung und Wannenlage transformiert.
    private static Vector3 gunPosition(in VehiclePose pose, in VehicleMounting mounting)
        => Vector3.Transform(mounting.GunPivot,
            VehicleTimeline.TurretToHull(pose.TurretYaw, mounting.TurretPivot) * VehicleTimeline.HullToWorld(in pose, mounting.HullPosition));

    private const float MinTargetDistance = 3f, GunPointDistance = 500f, EyeClearance = 1f, ThirdPersonRise = 0.3f;
    private static readonly Vector3 HeadOffset = new(0, 2f, 0);
}
