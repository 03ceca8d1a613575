/*
 * Builds an immutable set of vehicle stat modifiers from fitted equipment and crew skills. Of
 * starts from default values, sums item weights and sends each effect through With, which adds it
 * to or multiplies it into the one field that matches its stat. WithSkillEffects then applies the
 * crew skill effects on top, valuing each one at the level that a caller-supplied function gives
 * for the skill's role. SkillCrewLevel totals the skills' crew-level bonus separately. Each step
 * returns a new record through `with` and leaves the instance it started from unchanged.
 */
using System.Linq;
using System.Collections.Generic;

namespace WoTFileReader.Armor;

public sealed record SpecModifiers
{
    /// <summary>
    /// Shared instance with every property at its default: 1 for the factors, and 0 for CrewLevel,
    /// the two speeds, Weight and the two camo values.
    /// </summary>
    public static SpecModifiers None { get; } = new();

    /// <summary>
    /// Fields that start at 0 only change under adding effects, because a multiplying effect leaves
    /// 0 at 0.
    /// </summary>
    public double CrewLevel { get; init; }
    public double Reload { get; init; } = 1;
    public double AimTime { get; init; } = 1;
    public double Accuracy { get; init; } = 1;
    public double Dispersion { get; init; } = 1;
    public double ViewRange { get; init; } = 1;
    public double EnginePower { get; init; } = 1;
    public double ForwardSpeed { get; init; }
    public double BackwardSpeed { get; init; }
    public double HullTraverse { get; init; } = 1;
    public double TurretTraverse { get; init; } = 1;
    public double TerrainResistance { get; init; } = 1;
    /// <summary>
    /// With has no case for Weight, so only Of changes it, by summing item weights.
    /// </summary>
    public double Weight { get; init; }

    public double Health { get; init; } = 1;
    public double ChassisHealth { get; init; } = 1;
    public double ChassisRepairSpeed { get; init; } = 1;
    public double AmmoBayHealth { get; init; } = 1;
    public double FuelTankHealth { get; init; } = 1;
    public double EngineHealth { get; init; } = 1;
    public double FireChance { get; init; } = 1;
    public double RepairSpeed { get; init; } = 1;

    public double CamoStill { get; init; }
    public double CamoMoving { get; init; }          // additive %
    public double DispersionMoving { get; init; } = 1; // multiplicative
    public double DispersionTurret { get; init; } = 1; // multiplicative

    public double TerrainMedium { get; init; } = 1;  // multiplicative
    public double TerrainSoft { get; init; } = 1;

    // Set when a crew skill affects soft terrain: the soft factor is then at least the medium one.
    public bool SoftAtLeastMedium { get; init; }
    public double CamoFactor { get; init; } = 1; // camouflageFactor

    public double MagazineReload { get; init; } = 1;
    public double ShellVelocity { get; init; } = 1;

    // The crew skills; each is resolved into the modifiers above at its role's level.
    public IReadOnlyList<CrewSkill> Skills { get; init; } = [];

    // Whether situational skill effects are included; off by default.
    public bool SkillsSituational { get; init; }

    /// <summary>
    /// Applies effects in skill order, then effect order. Each effect is valued at the level the
    /// function returns for its skill's role. CrewLevel effects are skipped here and totalled by
    /// SkillCrewLevel instead.
    /// </summary>
    internal SpecModifiers WithSkillEffects(System.Func<CrewRole, double> level)
    {
        // s is replaced at each step, so the instance this method is called on keeps its values.
        var s = this;
        foreach (var skill in Skills)
        {
            // Order matters when adding and multiplying effects hit the same field. Reload 1 plus
            // 0.1 and then times 0.9 gives 0.99, while the reverse order gives 1.0.
            foreach (var e in skill.Effects.Where(e => e.Stat != EquipmentStat.CrewLevel
                && (SkillsSituational || !e.Situational)))
                s = s.With(e.Stat, e.Add, e.At(level(skill.Role)));
            // A skill touching soft terrain raises the soft factor to at least the medium one.
            if (skill.Effects.Any(e => e.Stat == EquipmentStat.TerrainSoft))
                s = s with { SoftAtLeastMedium = true };
        }
        // With no skills, the same instance comes back.
        return s;
    }

    // Crew-level bonus of the skills, each taken at level 100; situational ones only when enabled.
    internal double SkillCrewLevel()
        => Skills.SelectMany(s => s.Effects)
            .Where(e => e.Stat == EquipmentStat.CrewLevel && (SkillsSituational || !e.Situational))
            .Sum(e => e.At(100));

    /// <summary>
    /// Starts from defaults and ignores this instance's values. An empty sequence gives a record
    /// equal to None. The situational argument filters effects here, separately from the
    /// SkillsSituational property.
    /// </summary>
    public static SpecModifiers Of(IEnumerable<FittedEquipment> equipment, bool situational)
    {
        var m = new SpecModifiers();
        // The third tuple element is discarded, and categorySlot picks the effect's value through
        // ValueIn.
        foreach (var (item, categorySlot, _) in equipment)
        {
            // Item weight is added even when all of the item's effects are filtered out.
            m = m with { Weight = m.Weight + item.Weight };
            foreach (var e in item.Effects.Where(e => situational || !e.Situational))
                m = m.With(e.Stat, e.Add, e.ValueIn(categorySlot));
        }
        return m;
    }

    /// <summary>
    /// With add true the value is added, otherwise it is multiplied. ViewRange 1 times 1.1 gives
    /// 1.1, and adding 0.05 then gives 1.15.
    /// </summary>
    private SpecModifiers With(EquipmentStat stat, bool add, double value)
    {
        double apply(double current) => add ? current + value : current * value;
        // Any stat without a case here returns this unchanged, so a new EquipmentStat member has
        // no effect until a case is added.
        return stat switch
        {
            EquipmentStat.CrewLevel => this with { CrewLevel = apply(CrewLevel) },
            EquipmentStat.Reload => this with { Reload = apply(Reload) },
            EquipmentStat.AimTime => this with { AimTime = apply(AimTime) },
            EquipmentStat.Accuracy => this with { Accuracy = apply(Accuracy) },
            EquipmentStat.Dispersion => this with { Dispersion = apply(Dispersion) },
            EquipmentStat.ViewRange => this with { ViewRange = apply(ViewRange) },
            EquipmentStat.EnginePower => this with { EnginePower = apply(EnginePower) },
            EquipmentStat.ForwardSpeed => this with { ForwardSpeed = apply(ForwardSpeed) },
            EquipmentStat.BackwardSpeed => this with { BackwardSpeed = apply(BackwardSpeed) },
            EquipmentStat.HullTraverse => this with { HullTraverse = apply(HullTraverse) },
            EquipmentStat.TurretTraverse => this with { TurretTraverse = apply(TurretTraverse) },
            EquipmentStat.TerrainResistance => this with { TerrainResistance = apply(TerrainResistance) },
            EquipmentStat.Health => this with { Health = apply(Health) },
            EquipmentStat.ChassisHealth => this with { ChassisHealth = apply(ChassisHealth) },
            EquipmentStat.ChassisRepairSpeed => this with { ChassisRepairSpeed = apply(ChassisRepairSpeed) },
            EquipmentStat.AmmoBayHealth => this with { AmmoBayHealth = apply(AmmoBayHealth) },
            EquipmentStat.FuelTankHealth => this with { FuelTankHealth = apply(FuelTankHealth) },
            EquipmentStat.EngineHealth => this with { EngineHealth = apply(EngineHealth) },
            EquipmentStat.FireChance => this with { FireChance = apply(FireChance) },
            EquipmentStat.RepairSpeed => this with { RepairSpeed = apply(RepairSpeed) },
            EquipmentStat.CamoStill => this with { CamoStill = apply(CamoStill) },
            EquipmentStat.CamoMoving => this with { CamoMoving = apply(CamoMoving) },
            EquipmentStat.DispersionMoving => this with { DispersionMoving = apply(DispersionMoving) },
            EquipmentStat.DispersionTurret => this with { DispersionTurret = apply(DispersionTurret) },
            EquipmentStat.TerrainMedium => this with { TerrainMedium = apply(TerrainMedium) },
            EquipmentStat.TerrainSoft => this with { TerrainSoft = apply(TerrainSoft) },
            EquipmentStat.CamoFactor => this with { CamoFactor = apply(CamoFactor) },
            EquipmentStat.MagazineReload => this with { MagazineReload = apply(MagazineReload) },
            EquipmentStat.ShellVelocity => this with { ShellVelocity = apply(ShellVelocity) },
            _ => this,
        };
    }
}
