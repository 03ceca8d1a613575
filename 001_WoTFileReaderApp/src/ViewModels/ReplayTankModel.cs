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
