using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>Mount-point geometry: where the turret's vertical axis and the gun's elevation axis sit,
/// the hull position, plus elevation/depression limits.</summary>
public readonly record struct VehicleMounting(Vector3 TurretPivot,Vector3 GunPivot,Vector3 HullPosition,double Elevation=0,double Depression=0);
