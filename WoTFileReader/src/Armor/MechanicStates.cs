using System.Globalization;
using WoTFileReader.Localization;

namespace WoTFileReader.Armor;

/// <summary>
/// A vehicle's specs under one state of an optional gun mechanic, as described by a <see cref="VehicleMechanicInfo"/>.
/// </summary>
/// <param name="MechanicKey">The key of the mechanic this state belongs to.</param>
/// <param name="Title">The localized title of the state.</param>
/// <param name="Specs">The vehicle specs recomputed under this state.</param>
/// <param name="DamageFactor">
/// The factor the state applies to the shell's base damage. The default leaves the base damage unchanged.
/// </param>
/// <param name="Damage">
/// A damage per shot that replaces the base damage outright; where it is not set, the damage factor applies.
/// </param>
/// <param name="ExtraDpm">
/// Damage-per-minute a state adds outright, for a secondary weapon such as a supporting cannon or a rocket launcher.
/// </param>
public sealed record MechanicState(
    string MechanicKey, string Title, VehicleSpecs Specs,
    double DamageFactor = 1.0, double? Damage = null, double ExtraDpm = 0.0)
{
    /// <summary>Damage per shot of <paramref name="shell"/> under this state.</summary>
    public double DamageOf(ShellSpec shell) => Damage is { } damage ? damage : shell.Damage * DamageFactor;

    /// <summary>Damage-per-minute under this state, including any damage a secondary weapon adds.</summary>
    public double Dpm(ShellSpec shell) => DamageOf(shell) * Specs.RateOfFire + ExtraDpm;
}

/// <summary>
/// Enumerates the optional states of a vehicle's gun mechanics, each with the specs recomputed under it.
/// </summary>
public static class MechanicStates
{
    /// <summary>
    /// One state per optional mechanic the vehicle carries values for, each recomputed from the base specs.
    /// </summary>
    public static IReadOnlyList<MechanicState> Of(VehicleSpecs specs)
    {
        // The list stays empty when no mechanic matches a case below or none carries the values
        // its case needs.
        var result = new List<MechanicState>();
        foreach (var mechanic in specs.Mechanics)
        {
            // Each key's first raw value, parsed into its numbers.
            var values = mechanic.Values.GroupBy(v => v.Key)
                .ToDictionary(g => g.Key, g => numbers(g.First().Raw));
            // A missing key or a value with no parsable number reads as 0.0, so a factor written
            // as 1.0 + first(...) stays at 1.0 and leaves that spec unchanged.
            double first(string key) => values.TryGetValue(key, out var ns) && ns.Count > 0 ? ns[0] : 0.0;
            // This reads the last of several numbers, for example 0.40 from "15/25/35/40%".
            double last(string key) => values.TryGetValue(key, out var ns) && ns.Count > 0 ? ns[^1] : 0.0;
            // This tells an absent or unparsable value apart from a real zero, which first()
            // cannot do.
            bool has(string key) => values.TryGetValue(key, out var ns) && ns.Count > 0;
            // A mechanic key not listed here adds no state.
            switch (mechanic.Key)
            {
                case "pillboxSiegeMode":
                    if (has("reloadTimeSecs"))
                        add(Tr.L("Im Bunkermodus"), reload(specs, 1.0 + first("reloadTimeSecs")) with
                        {
                            Accuracy = specs.Accuracy * (1.0 + first("shotDispersionAngle")),
                        });
                    break;
                case "bustleFeed":
                    if (has("bustleFeedRateOfFire"))
                        add(Tr.L("Mit externer Munitionszufuhr"), reload(specs, 1.0 / (1.0 + first("bustleFeedRateOfFire"))),
                            damage: has("bustleFeedDamagePerShot") ? first("bustleFeedDamagePerShot") : null);
                    break;
                case "concentrationMode":
                    if (has("shotDispersionAngle"))
                        add(Tr.L("Mit Stabilisator"), moving(
                            specs with { Accuracy = specs.Accuracy * (1.0 + first("shotDispersionAngle")) },
                            movement: 1.0 + first("vehicleGunShotDispersionChassisMovement"),
                            hull: 1.0 + first("vehicleGunShotDispersionChassisRotation"),
                            turret: 1.0 + first("vehicleGunShotDispersionTurretRotation")));
                    break;
                case "stanceDance":
                    if (has("reloadTimeCoincidence"))
                        add(Tr.L("Mit Sichtgerät"), reload(specs, 1.0 + first("reloadTimeCoincidence")) with
                        {
                            AimTime = specs.AimTime * (1.0 + first("aimingTimeCoincidenceElectromechanicalSight")),
                            Accuracy = specs.Accuracy * (1.0
                                + first("dispersionAt100mCoincidenceElectromechanicalSight")),
                        });
                    break;
                case "propellantAfterburnerGun":
                    if (has("propellantPreLimitDamageBonus"))
                    {
                        // The bonus is divided by 100 here, so a value of 20 gives a damage factor
                        // of 1.20.
                        add(Tr.L("Treibladung bis zur Grenze"), specs,
                            factor: 1.0 + first("propellantPreLimitDamageBonus") / 100.0);
                        // The overloaded state is only ever added next to the pre-limit state,
                        // never on its own.
                        if (has("propellantPostLimitDamageBonus"))
                            add(Tr.L("Treibladung überladen"), specs with
                            {
                                Accuracy = specs.Accuracy * (1.0 + first("propellantPostLimitDispersion")),
                                AimTime = specs.AimTime * (1.0 + first("propellantPostLimitAimingTime")),
                            }, factor: 1.0 + first("propellantPostLimitDamageBonus") / 100.0);
                    }
                    break;
                case "chargeShot":
                    if (has("heatAvgDmgPerLvl"))
                        add(Tr.L("Höchste Aufladung"), specs, factor: 1.0 + last("heatAvgDmgPerLvl"));
                    break;
                case "overheatStacks":
                    if (has("preheatDmgCap"))
                        add(Tr.L("Voll vorgeheizt"), specs with
                        {
                            Accuracy = specs.Accuracy * (1.0 + first("preheatDispersionCap")),
                        }, factor: 1.0 + first("preheatDmgCap"));
                    break;
                case "accuracyStacks":
                    if (has("accuracyDispersionCap"))
                    {
                        // One factor scales movement, hull traverse and turret traverse dispersion
                        // alike.
                        var moved = 1.0 + first("accuracyWhileMovingDispersionCap");
                        add(Tr.L("Höchste Genauigkeitsstufe"), moving(
                            specs with { Accuracy = specs.Accuracy * (1.0 + first("accuracyDispersionCap")) },
                            movement: moved, hull: moved, turret: moved));
                    }
                    break;
                case "autoreloaderSurge":
                    // Requiring a value above zero keeps 60.0 / boosted finite, where has() would
                    // also let a zero through.
                    if (first("autoreloaderSurgeBoostedReloadTime") > 0)
                    {
                        var boosted = first("autoreloaderSurgeBoostedReloadTime");
                        // This bypasses reload(), so every reload is set to the boosted time even
                        // for magazine, burst or overheating guns. For example, 2.5 s gives 24
                        // shots a minute.
                        add(Tr.L("Erzwungenes Laden"), specs with
                        {
                            ReloadTimes = specs.ReloadTimes.Select(_ => boosted).ToList(),
                            RateOfFire = 60.0 / boosted,
                        });
                    }
                    break;
                case "battleFury":
                    // Both values are needed because they multiply; a missing one would read as
                    // zero and give a factor of 1.
                    if (has("furyReloadSpeedBonusPerEfficiencyLevel") && has("furyMaxReloadEfficiencyLevel"))
                        add(Tr.L("Höchste Nachladestufe"), reload(specs,
                            1.0 - first("furyMaxReloadEfficiencyLevel")
                                * first("furyReloadSpeedBonusPerEfficiencyLevel")));
                    break;
                case "supportWeapon":
                    // The check keeps the division below finite.
                    if (first("secondaryReloadTimeSecs") > 0)
                    {
                        // A missing or zero burst size counts as a single shot. For example, a
                        // burst of 3 at 100 damage every 10 s adds 3 * 100 * 60 / 10 = 1800 DPM.
                        var burst = Math.Max(1.0, first("secondaryTotalBurstSize"));
                        add(Tr.L("Mit Zusatzwaffen"), specs, extraDpm:
                            burst * first("secondaryAvgDamage") * 60.0 / first("secondaryReloadTimeSecs"));
                    }
                    break;
                case "auxiliaryRocketLauncher":
                    // A 20 s reload at 300 damage adds 300 * 60 / 20 = 900 DPM.
                    if (first("auxiliaryRocketLauncherReloadTime") > 0)
                        add(Tr.L("Mit Rakete"), specs, extraDpm:
                            first("auxiliaryRocketLauncherAvgDamage") * 60.0
                                / first("auxiliaryRocketLauncherReloadTime"));
                    break;
            }

            // The local function captures the current mechanic, so every state is tagged with the
            // key it came from.
            void add(string title, VehicleSpecs state, double factor = 1.0, double? damage = null, double extraDpm = 0.0)
                => result.Add(new MechanicState(mechanic.Key, title, state, factor, damage, extraDpm));
        }

        return result;
    }

    /// <summary>
    /// The state with the highest damage-per-minute against <paramref name="shell"/>; null without a shell or
    /// without any state.
    /// </summary>
    public static MechanicState? Strongest(VehicleSpecs specs, ShellSpec shell)
        => shell == null ? null : Of(specs).MaxBy(s => s.Dpm(shell));

    /// <summary>
    /// Reload scaled by <paramref name="factor"/>, and the rate of fire with it. Magazine, burst and overheating
    /// guns, and a non-positive factor, leave the specs unchanged.
    /// </summary>
    private static VehicleSpecs reload(VehicleSpecs specs, double factor)
    {
        // Only single-shot guns without overheating are scaled. A zero factor would make the rate
        // of fire infinite, and a negative one would make the rate of fire and reload negative.
        if (factor <= 0.0 || specs.ClipSize > 1 || specs.BurstSize > 1 || specs.Overheat != null)
            return specs;
        // A factor of 0.8 turns a 10 s reload into 8 s and 6 shots a minute into 7.5.
        return specs with
        {
            ReloadTimes = specs.ReloadTimes.Select(r => r * factor).ToList(),
            RateOfFire = specs.RateOfFire / factor,
        };
    }

    /// <summary>Movement, hull traverse and turret traverse dispersion scaled by their factors.</summary>
    private static VehicleSpecs moving(VehicleSpecs specs, double movement, double hull, double turret)
        => specs with
        {
            DispersionMoving = specs.DispersionMoving * movement,
            DispersionHullTraverse = specs.DispersionHullTraverse * hull,
            DispersionTurretTraverse = specs.DispersionTurretTraverse * turret,
        };

    /// <summary>
    /// The numbers of a raw value such as "5" or "15/25/35/40"; a trailing percent sign turns them into fractions.
    /// </summary>
    private static List<double> numbers(string raw)
    {
        // One trailing percent sign applies to every part, so "15/25/35/40%" gives 0.15, 0.25,
        // 0.35 and 0.40.
        var percent = raw.Trim().EndsWith('%');
        var body = percent ? raw.Trim()[..^1] : raw.Trim();
        var result = new List<double>();
        // The Unicode minus is mapped to a hyphen so that "−10%" parses as -0.10. Parts that fail
        // to parse are dropped, so the list can be shorter than the raw value or empty.
        foreach (var part in body.Split('/'))
            if (double.TryParse(part.Trim().Replace('−', '-'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value))
                result.Add(percent ? value / 100.0 : value);
        return result;
    }
}
