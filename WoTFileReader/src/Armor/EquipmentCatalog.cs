/*
 * Enumerations that describe equipment for the armor code: its category, kind and crew role,
 * whether a stat improves when it rises or falls, and the set of vehicle stats it can change. The
 * types hold only named values, with no logic of their own.
 */
using System.Runtime.CompilerServices;
using WoTFileReader.GameData;
namespace WoTFileReader.Armor;
public enum EquipmentCategory { None, Firepower, Survivability, Mobility, Stealth }
public enum EquipmentKind { Standard, TrophyBasic, TrophyUpgraded, Deluxe, Modernized }
public enum CrewRole { Commander, Gunner, Driver, Radioman, Loader, Common }
/// <summary>
/// Pairs with an EquipmentStat value to say which direction of change counts as an improvement,
/// with Neutral for stats that have neither.
/// </summary>
public enum BetterWhen { Neutral, Higher, Lower }
/// <summary>
/// Only member names are given, so the numbers run from CrewLevel = 0 to ShellVelocity = 28 in
/// declaration order, and inserting a member renumbers every one after it.
/// </summary>
public enum EquipmentStat
{
    CrewLevel,
    Reload,
    AimTime,
    Accuracy,
    Dispersion,
    ViewRange,
    EnginePower,
    ForwardSpeed,
    BackwardSpeed,
    HullTraverse,
    TurretTraverse,
    TerrainResistance,
    Health,
    ChassisHealth,
    ChassisRepairSpeed,
    AmmoBayHealth,
    FuelTankHealth,
    EngineHealth,
    FireChance,
    RepairSpeed,
    CamoStill,
    CamoMoving,
    DispersionMoving,
    DispersionTurret,
    TerrainMedium,
    TerrainSoft,
    CamoFactor,
    MagazineReload,
    ShellVelocity,
}
