namespace WoTFileReader.Storage;

/// <summary>
/// A mission definition — the id/key, the <see cref="Name"/>, the <see cref="Category"/>,
/// the campaign/operation, the (optional) goal count and whether vehicles must be unique.
/// </summary>
public record MissionInfo(int Id, string Key, string Name, int Campaign, int Operation, string Category,
    string Description, int? BattlesGoal, bool UniqueVehicles);
