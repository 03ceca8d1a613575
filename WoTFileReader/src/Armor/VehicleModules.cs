using System.Numerics;
using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// <summary>The modules a vehicle can fit: chassis, turrets with their guns, engines and radios.</summary>
public sealed record VehicleModules(
    IReadOnlyList<ModuleOption> Chassis,
    IReadOnlyList<TurretOption> Turrets,
    IReadOnlyList<ModuleOption> Engines,
    IReadOnlyList<ModuleOption> Radios);

/// <summary>A module a vehicle can fit: its key, name and level.</summary>
public sealed record ModuleOption(string Key, string Name, int Level);

/// <summary>A turret and the guns it can mount.</summary>
public sealed record TurretOption(ModuleOption Module, IReadOnlyList<ModuleOption> Guns);
