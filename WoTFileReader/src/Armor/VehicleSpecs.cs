using System;
using System.Collections.Generic;
using System.Linq;

namespace WoTFileReader.Armor;

/// <summary>
/// Vehicle specification values parsed from a vehicle definition, with strongly-typed
/// accessors for common vehicle parameters and armor values.
/// </summary>
public sealed record VehicleSpecs
{
    // ── Weapon ────────────────────────────────────────────────────────────────

    /// <summary>All ammo types available on this gun.</summary>
    public IReadOnlyList<ShellSpec> Shells { get; init; } = [];

    /// <summary>
    /// Reload time in seconds for each shot, in definition order. Empty when none were declared.
    /// </summary>
    public IReadOnlyList<double> ReloadTimes { get; init; } = [];

    /// <summary>Shells per clip. 1 when the gun has no clip.</summary>
    public int ClipSize { get; init; } = 1;

    /// <summary>Seconds between successive shots within a clip.
    /// Meaningless unless <c>ClipSize &gt; 1</c>.</summary>
    public double IntraClip { get; init; }

    /// <summary>Shots fired per burst. 1 for no burst.</summary>
    public int BurstSize { get; init; } = 1;

    /// <summary>Seconds between successive shots within a burst.</summary>
    public double IntraBurst { get; init; }

    /// <summary>Dual-gun parameters. <c>null</c> for a normal gun.</summary>
    public DualGunSpec? DualGun { get; init; }

    /// <summary>Seconds from firing one barrel to the other being ready again.
    /// Meaningless unless <c>DualGun</c> is non-null.</summary>
    public double TwinGunReload { get; init; }

    /// <summary>Burst charge tier count (0 = absent).</summary>
    public int BurstCharges { get; init; }

    /// <summary>Fury charge tier count (0 = absent).</summary>
    public int FuryLevels { get; init; }

    /// <summary>Charge-shot tier count (0 = absent).</summary>
    public int ChargeShotLevels { get; init; }

    /// <summary>Surge charge tier count (0 = absent).</summary>
    public int SurgeCharges { get; init; }

    /// <summary>Charge fraction where the low-charge curve begins.</summary>
    public double LowChargeFrom { get; init; }

    /// <summary>Charge fraction where the low-charge curve ends.</summary>
    public double LowChargeLast { get; init; }

    /// <summary>Penalty factor applied to an extra shot.</summary>
    public double ExtraShotPenalty { get; init; }

    /// <summary>Barrel-heat mechanics. <c>null</c> when none are defined.</summary>
    public OverheatSpec? Overheat { get; init; }

    /// <summary>Temperature gun parameters. <c>null</c> when the gun has none.</summary>
    public TemperatureGunSpec? TemperatureGun { get; init; }

    /// <summary>Vehicle mechanics that apply to this vehicle.</summary>
    public IReadOnlyList<VehicleMechanicInfo> Mechanics { get; init; } = [];

    /// <summary>Shots per minute.</summary>
    public double RateOfFire { get; init; }

    /// <summary>Aim time in seconds.</summary>
    public double AimTime { get; init; }

    /// <summary>Gun accuracy (dispersion).</summary>
    public double Accuracy { get; init; }

    /// <summary>Dispersion multiplier while moving.</summary>
    public double DispersionMoving { get; init; }

    /// <summary>Dispersion multiplier while the hull traverses.</summary>
    public double DispersionHullTraverse { get; init; }

    /// <summary>Dispersion multiplier while the turret traverses.</summary>
    public double DispersionTurretTraverse { get; init; }

    /// <summary>Dispersion multiplier after a shot.</summary>
    public double DispersionAfterShot { get; init; }

    /// <summary>Dispersion multiplier while the gun is damaged.</summary>
    public double DispersionDamaged { get; init; }

    /// <summary>Per-yaw gun depression curve as a piecewise-linear lookup. Empty when absent.</summary>
    public PitchCurve Depression { get; init; } = new(Array.Empty<(double, double)>());

    /// <summary>Per-yaw gun elevation curve — same structure as <see cref="Depression"/>.</summary>
    public PitchCurve Elevation { get; init; } = new(Array.Empty<(double, double)>());

    /// <summary>Hull depression when aiming beyond the gun's own pitch range.</summary>
    public double HullDepression { get; init; }

    /// <summary>Hull elevation when aiming beyond the gun's own pitch range.</summary>
    public double HullElevation { get; init; }

    /// <summary>Vertical offset of the gun pivot point.</summary>
    public double HullPitchCenterZ { get; init; }

    /// <summary>Minimum turret yaw in degrees. Defaults to <c>-180</c>.</summary>
    public double TurretYawMin { get; init; } = -180d;

    /// <summary>Maximum turret yaw in degrees — <see cref="TurretYawMin"/>'s upper-bound counterpart.</summary>
    public double TurretYawMax { get; init; } = 180d;

    /// <summary>True when the hull, rather than the turret, aims in yaw.</summary>
    public bool HullAimsYaw { get; init; }

    /// <summary>Number of rounds the vehicle carries.</summary>
    public int AmmoCapacity { get; init; }

    // ── Mobility ──────────────────────────────────────────────────────────────

    /// <summary>Forward speed limit in km/h.</summary>
    public double SpeedForward { get; init; }

    /// <summary>Reverse speed limit in km/h.</summary>
    public double SpeedReverse { get; init; }

    /// <summary>Engine power.</summary>
    public double EnginePower { get; init; }

    /// <summary>Vehicle weight.</summary>
    public double Weight { get; init; }

    /// <summary>Engine power divided by weight. 0 when <c>Weight</c> is 0,
    /// avoiding a divide-by-zero.</summary>
    public double SpecificPower => Weight > 0 ? EnginePower / Weight : 0;

    /// <summary>Terrain resistance per ground type.</summary>
    public IReadOnlyList<double> TerrainResistance { get; init; } = [];

    /// <summary>Effective forward speed limit per terrain.</summary>
    public IReadOnlyList<double> EffectiveSpeed { get; init; } = [];

    /// <summary>Effective hull traverse limit per terrain.</summary>
    public IReadOnlyList<double> EffectiveTraverse { get; init; } = [];

    /// <summary>Hull traverse speed (deg/s).</summary>
    public double HullTraverse { get; init; }

    /// <summary>Turret traverse speed (deg/s).</summary>
    public double TurretTraverse { get; init; }

    /// <summary>True when the vehicle rotates in place.</summary>
    public bool RotatesInPlace { get; init; }

    // ── Survivability ─────────────────────────────────────────────────────────

    /// <summary>Maximum HP.</summary>
    public double Health { get; init; }

    /// <summary>Hull armor per face (mm).</summary>
    public IReadOnlyList<double> HullArmor { get; init; } = [];

    /// <summary>Turret armor per face (mm).</summary>
    public IReadOnlyList<double> TurretArmor { get; init; } = [];

    /// <summary>Track armor.</summary>
    public double TrackArmor { get; init; }

    /// <summary>Track max HP.</summary>
    public double TrackHealth { get; init; }

    /// <summary>Track HP after repair.</summary>
    public double TrackRepaired { get; init; }

    /// <summary>Seconds to repair the track. <c>null</c> when unknown.</summary>
    public double? TrackRepairTime { get; init; }

    /// <summary>
    /// Ammo rack maximum HP, paired with AmmoRackRepaired in the same way as TrackHealth and
    /// TrackRepaired. Like every module value here it is a plain double that stays 0 when not set,
    /// so 0 can't be told apart from an absent value, unlike the nullable TrackRepairTime.
    /// </summary>
    public double AmmoRackHealth { get; init; }
    /// <summary>
    /// Ammo rack HP after repair, the counterpart of AmmoRackHealth.
    /// </summary>
    public double AmmoRackRepaired { get; init; }
    /// <summary>
    /// Fuel tank maximum HP; FuelTankRepaired below is its HP after repair.
    /// </summary>
    public double FuelTankHealth { get; init; }
    public double FuelTankRepaired { get; init; }
    /// <summary>
    /// Engine maximum HP; EngineRepaired below is its HP after repair. EngineFireChance is a
    /// separate value and doesn't belong to this pair.
    /// </summary>
    public double EngineHealth { get; init; }
    public double EngineRepaired { get; init; }

    /// <summary>Engine fire chance.</summary>
    public double EngineFireChance { get; init; }

    /// <summary>
    /// Turret ring maximum HP; TurretRingRepaired below is its HP after repair.
    /// </summary>
    public double TurretRingHealth { get; init; }
    public double TurretRingRepaired { get; init; }
    /// <summary>
    /// Viewport maximum HP; ViewportRepaired below is its HP after repair. Both read 0 when the
    /// definition gives none.
    /// </summary>
    public double ViewportHealth { get; init; }
    public double ViewportRepaired { get; init; }

    // ── Detection ─────────────────────────────────────────────────────────────

    /// <summary>View range (m).</summary>
    public double ViewRange { get; init; }

    /// <summary>Radio range (m).</summary>
    public double RadioRange { get; init; }

    /// <summary>Camouflage: still.</summary>
    public double CamoStill { get; init; }

    /// <summary>Camouflage: moving.</summary>
    public double CamoMoving { get; init; }

    /// <summary>Camouflage: right after a shot.</summary>
    public double CamoAfterShot { get; init; }

    // ── Commander / Economics ─────────────────────────────────────────────────

    /// <summary>Buy price. Silver unless <c>BuyPriceIsGold</c>.</summary>
    public double BuyPrice { get; init; }

    /// <summary>True when the buy price is in gold.</summary>
    public bool BuyPriceIsGold { get; init; }

    /// <summary>True when the tank isn't sold in the game at all — display as
    /// "Not for Sale" rather than a meaningless 0 price.</summary>
    public bool NotForSale { get; init; }

    /// <summary>
    /// Damage-per-minute for a shell: <c>shell.Damage × RateOfFire</c>.
    /// </summary>
    public double Dpm(ShellSpec shell) => shell.Damage * RateOfFire;

    /// <summary>
    /// Total damage if every carried round hits: <c>shell.Damage × AmmoCapacity</c>.
    /// </summary>
    public double PotentialDamage(ShellSpec shell) => shell.Damage * AmmoCapacity;
}
