namespace WoTFileReader.Replay;

/// <summary>One vehicle in the match, with what static data knows about it attached.</summary>
public sealed record ReplayVehicle(int EntityId, string Name, string Clan, int Team, string VehicleTag,
    bool IsRecorder, int? MaxHealth = null, bool FromStream = false);
