/*
 * Enumerations that sort armor data by vehicle part, plate kind and vehicle kind.
 */
using System.Numerics;
namespace WoTFileReader.Armor;
public enum ArmorPart
{
    Hull,
    Turret,
    Gun,
    Chassis,
}
public enum PlateKind
{
    Armor,
    Spaced,
    Track,
    Module,
}
public enum VehicleKind
{
    TechTree,
    Premium,
    Collector,
    Special,
}
