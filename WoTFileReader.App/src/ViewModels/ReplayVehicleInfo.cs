namespace WoTFileReader.App.ViewModels;

// The vehicle half of the battle metadata the combat log carries.
public sealed record ReplayVehicleInfo(
    string VehicleName,
    string VehicleClass,
    int? Tier = null,
    string? ShortName = null);
