namespace WoTFileReader.Armor;

/// <summary>One plate, hit at one angle, reduced to the facts a shot test needs.</summary>
/// <param name="Angle">The raw angle off the normal, in degrees, which the ricochet rule reads.</param>
/// <param name="NormalizedAngle">The angle left once normalisation has been applied.</param>
/// <param name="Effective">The thickness a shot has to get through at the normalised angle.</param>
/// <param name="Ricochet">The ricochet rule fired.</param>
/// <param name="Overmatch">The caliber is more than three times the plate's thickness.</param>
public readonly record struct PlateHit(
    double Angle, double NormalizedAngle, double Effective, bool Ricochet, bool Overmatch);

/// <summary>
/// How a shot is tested: penetration over distance, HEAT jet loss across spaced armour, normalisation,
/// ricochet, overmatch, penetration chance and the resulting hit category.
/// </summary>
public static class Penetration
{
    /// <summary>The ± spread of a shot's penetration.</summary>
    public const double Spread = 0.25;

    /// <summary>Up to this distance a shell keeps its full penetration.</summary>
    public const double FullPowerDistance = 50.0;

    /// <summary>The distance the second penetration value applies at.</summary>
    public const double SecondValueDistance = 500.0;

    /// <summary>The share of a HEAT jet lost per metre of gap.</summary>
    public const double JetLossPerMeter = 0.5;

    /// <summary>
    /// Penetration at a distance: the full value up to <see cref="FullPowerDistance"/>, linear towards the value at
    /// <see cref="SecondValueDistance"/> beyond it, never below zero, and zero at or past the maximum distance.
    /// </summary>
    /// <param name="full">The shell's penetration at full power.</param>
    /// <param name="at500">The shell's penetration at 500 metres.</param>
    /// <param name="distance">Distance to the plate in metres.</param>
    /// <param name="maxDistance">The shell's maximum distance.</param>
    public static double AtDistance(double full, double at500, double distance, double maxDistance)
    {
        // This test comes first, so a distance up to 50 m returns full penetration even if the
        // maximum distance is shorter.
        if (distance <= FullPowerDistance) return full;
        if (distance >= maxDistance) return 0.0;
        // The line runs through both reference points and keeps going past 500 m. For example,
        // full 200 and at500 160 give 180 at 275 m and 140 at 725 m.
        return Math.Max(0.0, full + (at500 - full) * (distance - FullPowerDistance) / (SecondValueDistance - FullPowerDistance));
    }

    /// <summary>
    /// The share of a HEAT jet left after a gap of this many metres, losing <see cref="JetLossPerMeter"/> per
    /// metre, floored at zero.
    /// </summary>
    public static double JetFactor(double gapMeters) => Math.Max(0.0, 1.0 - Math.Max(0.0, gapMeters) * JetLossPerMeter);

    /// <summary>
    /// The penetration needed to get through spaced armour and the plate behind it. For a HEAT shell with spaced
    /// armour the plate behind is divided by the <see cref="JetFactor"/> of the gap; otherwise the thicknesses add.
    /// </summary>
    public static double RequiredPenetration(ShellKind shell, double effective, double spaced,
        bool hasSpaced, double gapMeters)
    {
        // Thicknesses add whenever the shell is not HEAT or there is no spaced armour, whatever
        // the gap.
        if (shell != ShellKind.HEAT || !hasSpaced) return effective + spaced;
        var jet = JetFactor(gapMeters);
        // A 0.4 m gap leaves a jet factor of 0.8, so an 80 mm plate counts as 100 mm. A gap of 2 m
        // or more leaves no jet, and then no penetration suffices. A negative gap counts as zero.
        return jet <= 0.0 ? double.PositiveInfinity : spaced + effective / jet;
    }

    /// <summary>The normalisation angle of a shell kind: AP five degrees, APCR two, none otherwise.</summary>
    public static double BaseNormalization(ShellKind shell) => shell switch
    {
        ShellKind.AP => 5.0,
        ShellKind.APCR => 2.0,
        _ => 0.0,
    };

    /// <summary>The angle from which a shell kind ricochets: HE 90°, HEAT 85°, all others 70°.</summary>
    public static double RicochetAngle(ShellKind shell) => shell switch
    {
        ShellKind.HE => 90.0,
        ShellKind.HEAT => 85.0,
        _ => 70.0,
    };

    /// <summary>
    /// One plate, one angle and one shell: the normalised angle, the effective thickness, and whether the shell
    /// ricochets or overmatches the plate.
    /// </summary>
    public static PlateHit Hit(double thickness, double angle, double caliber, ShellKind shell)
    {
        // The comparison is strict, so against 40 mm a 122 mm caliber overmatches and a 120 mm
        // caliber does not. A zero thickness never overmatches.
        var overmatch = thickness > 0.0 && caliber > 3.0 * thickness;
        var normalization = BaseNormalization(shell);
        // A caliber over twice the thickness raises the normalisation.
        if (normalization > 0.0 && thickness > 0.0 && caliber > 2.0 * thickness)
            normalization *= 1.4 * caliber / (2.0 * thickness);
        var normalized = Math.Max(0.0, angle - normalization);
        // HE never ricochets, and an overmatching shell does not either.
        var ricochet = shell != ShellKind.HE && !overmatch && angle >= RicochetAngle(shell);
        // At 60° the cosine is 0.5, so a 50 mm plate counts as 100 mm.
        var cosine = Math.Cos(normalized * Math.PI / 180.0);
        // A plate hit edge-on cannot be penetrated; the floor keeps the division finite.
        var effective = cosine <= 1e-6 ? double.PositiveInfinity : thickness / cosine;
        return new PlateHit(angle, normalized, effective, ricochet, overmatch);
    }

    /// <summary>
    /// The chance a shell with this penetration gets through this effective thickness: certain up to 75% of the
    /// penetration, none from 125% on, linear in between.
    /// </summary>
    public static double Chance(double penetration, double effective)
    {
        // With a penetration of 200, 150 mm or less always goes through, 250 mm or more never
        // does, and 200 mm gives 0.5. A zero penetration returns from one of the two tests below,
        // so the division is never by zero.
        var hi = penetration * 0.75;
        var lo = penetration * 1.25;
        if (effective <= hi) return 1.0;
        if (effective >= lo) return 0.0;
        return (lo - effective) / (lo - hi);
    }

    /// <summary>
    /// Classifies a shot by its chance and the ricochet rule: a ricochet always wins; otherwise a chance of one
    /// penetrates, of zero is blocked, and anything in between is possible.
    /// </summary>
    public static HitResult Classify(double chance, bool ricochet)
    {
        // A ricochet overrides any chance, even a certain penetration.
        if (!ricochet)
            return chance >= 1.0 ? HitResult.Penetrates
                : chance <= 0.0 ? HitResult.Blocked : HitResult.Possible;
        return HitResult.Ricochet;
    }
}
