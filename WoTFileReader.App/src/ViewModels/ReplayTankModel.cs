using System.Collections.Generic;
using System.Numerics;
using WoTFileReader.Armor;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

// The playback tank's 3D model: its visual model, its in-battle mounting
// and the muzzle tip -- everything the 3D view needs to show the gun
// where it is actually aimed.
public sealed record ReplayTankModel(
    VehicleVisualModel Visual,
    VehicleMounting Mounting,
    System.Numerics.Vector3 Muzzle,
    GunReloadSpec Reload,   // this gun's clip reload -- the Shells readout
    VehicleBox Box,          // what the tank actually is in the world
    IReadOnlyList<string> Crew,
    bool HasTurretDrive,
    VehicleHitModel? HitModel = null);

public static class ReplayTankModels
{
    /// <summary>The reload spec of the vehicle's tank, or null while the tank has no model.</summary>
    public static GunReloadSpec? Spec(this ReplayVehicle vehicle, IReadOnlyDictionary<string, ReplayTankModel>? tanks) =>
        tanks?.GetValueOrDefault(vehicle.VehicleTag)?.Reload;
}
