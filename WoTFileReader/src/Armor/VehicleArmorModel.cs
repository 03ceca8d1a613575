using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>A vehicle's extracted armor plates plus per-zone armor values.</summary>
public sealed record VehicleArmorModel(string Tag,IReadOnlyList<ArmorPlate> Plates,IReadOnlyList<double> HullPrimary,IReadOnlyList<double> TurretPrimary,Vector3 TurretPivot=default,Vector3 GunPivot=default)
{public int TriangleCount=>Plates.Sum(p=>p.Triangles.Length/3);}
