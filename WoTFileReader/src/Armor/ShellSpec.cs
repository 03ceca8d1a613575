namespace WoTFileReader.Armor;

using System.Numerics;

/// <summary>A vehicle's user-chosen modules. <c>null</c> for an <i>incomplete</i> vehicle — chassis, turret or gun unpicked.</summary>
public sealed record VehicleLoadout(string? Chassis = null, string? Turret = null, string? Gun = null, string? Engine = null, string? Radio = null);

/// <summary>One shell's ballistic and economy data — the columns of SPG's <c>Documents/Shell passports/{nation}.md</c>.</summary>
public sealed record ShellSpec(
    string Key,                 // the shell def's XML key — "original_name" (wot-Shell-param's [Shells] Name)
    string Name,                // its "userString" — the english text SPG's Name column builds from
    ShellKind Kind,
    bool Premium,
    double Damage,              // armor damage dealt inside a vehicle
    double ModuleDamage,        // ... and against a module
    double Penetration,         // at 100 m, in mm
    double Penetration500,      // at 500 m (penetrationATenThirds)
    double Caliber,             // executeDiameter, mm
    double Speed,               // shellVelocity, m/s
    double MaxDistance,         // shot distance, m
    double Price);              // maxFreeOfNationPenalty — the free cost nations are base-priced from

/// <summary>
/// A gun's pitch trajectory (<c>pitchHullAimingLimits</c>). SPG reads it as two ranges:
/// <c>Max</c> is the widest-aperture point ("+15° hull pitch / +6.9° turret pitch" for the Type 59's 105 mm), <c>Front</c> the
/// turret-forward pitch — the VTR calculator's up/down payoff.
/// </summary>
public sealed record PitchCurve(IReadOnlyList<(double TurretYaw, double Pitch)> Points)
{
    /// <summary>
    /// Enumerable.Max throws on an empty sequence, so an empty curve reports 0 instead.
    /// </summary>
    public double Max => Points.Count == 0 ? 0 : Points.Max(p => p.Pitch);
    /// <summary>
    /// Yaw 0 maps to u = 0, so this reads the curve's first segment.
    /// </summary>
    public double Front => At(0);

    /// <summary>Interpolates the input angle (0..360, where 0 is the turret-forward direction) — WG's joint back-rotation math.</summary>
    public double At(double turretYaw)
    {
        // An empty curve gives 0 here as well, matching Max.
        if (Points.Count == 0) return 0;
        // Yaw is folded into a 0..1 fraction of a turn, so Points' TurretYaw must use that scale
        // and ascend; e.g. -90 gives 270, then 0.75.
        double u = (turretYaw % 360 + 360) % 360 / 360;
        for (int i = 1; i < Points.Count; i++)
            if (u <= Points[i].TurretYaw)
            {
                (double x0, double p0) = Points[i - 1];
                (double x1, double p1) = Points[i];
                // Equal neighbouring yaws take the later point's pitch instead of dividing by
                // zero.
                return x1 > x0 ? p0 + (p1 - p0) * (u - x0) / (x1 - x0) : p1;
            }
        // Past the last point the last pitch holds; a single-point curve always returns its one
        // pitch.
        return Points[^1].Pitch;
    }
}

/// <summary>
/// Grand-/Dual-Gun data — SPG's <c>Parameters_of_the_guns_Detailed.md</c> "Rate of fire bonus" block. Dual gun:
/// <c>ReloadTime[0] = ReloadTimeSecs</c> (per-salvo reload), <c>[1] = RateTime</c> (salvo-to-salvo recharge); RoF and per-salvo DPM are
/// arithmetic off them — calculators compute, the tool shows the data. Grand: RateTime for the joint recharge, ChargeTime for the charge
/// blocks' inter-shot gap.
/// </summary>
public sealed record DualGunSpec(IReadOnlyList<double> ReloadTimes, double RateTime, double ReloadLock, double ChargeTime);

/// <summary>A mechanics calculator's output row: a labeled value, optionally carrying the calc's raw number.</summary>
public sealed record MechanicValue(string Key, string Label, string Value, string Raw = "");
