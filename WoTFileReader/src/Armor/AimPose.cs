using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// Pose des Geschützes: der erreichbare Rohr-Pitch aus Elevation und Depression des Turms
/// und der Rumpfneigung, je nach Drehwinkel des Turms.
public static class AimPose
{
    /// Erreichbarer Pitch: Elevation des Turms plus der Rumpf, der das Rohr mitzieht
    /// (negativ = Depression nach unten).
    public static (double Min, double Max) Range(VehicleSpecs specs, double turretYaw)
    {
        // cos is 1 with the turret facing forward and -1 facing back. Facing back, hull elevation
        // lowers the gun, so the hull limits swap.
        double cos = Math.Cos(turretYaw * Math.PI / 180);
        // min is a positive depression that is negated on return. For example, depression 8, hull
        // depression 4 and yaw 60° (cos 0.5) give 8 + 2 = 10, reported as -10.
        double min = specs.Depression.At(turretYaw) + (cos >= 0 ? specs.HullDepression * cos : specs.HullElevation * -cos);
        double max = specs.Elevation.At(turretYaw) + (cos >= 0 ? specs.HullElevation * cos : specs.HullDepression * -cos);
        return (-min, max);
    }

    /// Teilt einen Rohr-Pitch auf Turm und Rumpfneigung auf: der Turm übernimmt, was seine
    /// Elevation und Depression zulassen, der Rumpf den Rest (über den Kosinus des Drehwinkels).
    public static (double Turret, double Hull) Split(VehicleSpecs specs, double total, double turretYaw)
    {
        (double min, double max) = Range(specs, turretYaw);
        total = Math.Clamp(total, min, max);
        // The turret takes as much of the pitch as its own limits allow at this yaw.
        double turret = Math.Clamp(total, -specs.Depression.At(turretYaw), specs.Elevation.At(turretYaw));
        double cos = Math.Cos(turretYaw * Math.PI / 180);
        // Near 90° hull tilt hardly moves the gun, so all pitch goes to the turret, which also
        // avoids dividing by nearly zero.
        if (Math.Abs(cos) < 1e-3 || Math.Abs(total - turret) < 1e-9)
            return (turret, 0);
        // The hull covers the rest. Turret pitch is recomputed so that turret + hull · cos equals
        // total; for example, total 12, turret limit 10 and yaw 0 give turret 10 and hull 2.
        double hull = Math.Clamp((total - turret) / cos, -specs.HullDepression, specs.HullElevation);
        return (total - hull * cos, hull);
    }

    /// Erreichbarer Pitch über alle Drehwinkel: die größte Turmgrenze plus die größte
    /// Rumpfneigung.
    public static (double Min, double Max) Extremes(VehicleSpecs specs)
    {
        // Turning the turret around swaps the hull limits, so the larger of the two serves both
        // ends. The turret maxima may come from different yaws, so this bound can exceed what any
        // single yaw reaches.
        double wiggle = Math.Max(specs.HullDepression, specs.HullElevation);
        return (-(specs.Depression.Max + wiggle), specs.Elevation.Max + wiggle);
    }
}
