using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// What a shot along the aim would meet: the world poses of all three parts, the armor layers in
/// the shot's path, and the resulting forecast.
/// </summary>
public static class AimForecast
{
    /// <summary>How far behind the gun point the aim ray starts.</summary>
    public const float Lead = 3;

    public const float MaxBehind = 1.5f;

    public const float PoseLag = 0.2f;

    public static ShotForecast Of(ArmorCollision target,
        in Matrix4x4 hull, in Matrix4x4 turret, in Matrix4x4 gun, Vector3 gunPoint,
        Vector3 direction, Vector3 ownPosition, ShellSpec shell)
    {
        List<ArmorLayer> layers = Layers(target, hull, turret, gun, gunPoint, direction);
        // Penetration is taken at the range from the gun point to the own vehicle's position.
        float distance = Vector3.Distance(gunPoint, ownPosition);
        return ShotForecasts.Of(shell.Kind, shell.Caliber,
            Penetration.AtDistance(shell.Penetration, shell.Penetration500, distance, shell.MaxDistance),
            layers);
    }

    /// <summary>The aim ray through all three parts, dropping layers past 23 meters and every
    /// layer when the first lies past 4.5.</summary>
    public static List<ArmorLayer> Layers(ArmorCollision target,
        in Matrix4x4 hull, in Matrix4x4 turret, in Matrix4x4 gun,
        Vector3 gunPoint, Vector3 direction)
    {
        // Starting Lead meters back lets the cast meet surfaces between there and the gun point.
        List<ArmorLayer> layers = target.Cast(gunPoint - direction * Lead, direction, hull, turret, gun);
        layers.RemoveAll(l => l.Distance > 23);
        // When the first hit lies beyond 4.5 m every layer is cleared, so an empty list stands for
        // that case too.
        if (layers.Count > 0 && layers[0].Distance > 4.5f)
            layers.Clear();
        return layers;
    }

    /// <summary>The three worlds at one pose sample: hull, then turret on its pivot, then the gun
    /// on its pivot; without a gun code the gun shares the turret's.</summary>
    public static (Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun) Parts(
        in VehiclePose pose, in VehicleMounting mounting)
    {
        Matrix4x4 hull = VehicleTimeline.HullToWorld(pose, mounting.HullPosition);
        // System.Numerics multiplies row vectors, so the part's local transform comes first and
        // its parent's second.
        Matrix4x4 turret = VehicleTimeline.TurretToHull(pose.TurretYaw, mounting.TurretPivot) * hull;
        if (pose.GunCode is not { } code)
            return (hull, turret, turret);
        Matrix4x4 gun = VehicleTimeline.GunToTurret(VehicleTimeline.GunPitch(code,
            mounting.Elevation, mounting.Depression), mounting.GunPivot) * turret;
        return (hull, turret, gun);
    }
}
