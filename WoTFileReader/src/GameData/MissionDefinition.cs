namespace WoTFileReader.GameData;

/// <summary>
/// A mission with its key, display name, place in campaign and operation, category,
/// description and optional goals.
/// </summary>
public record MissionDefinition(
    int Id,
    string Key,
    string Name,
    int Campaign,
    int Operation,
    string Category,
    string Description,
    int? BattlesGoal,
    bool UniqueVehicles);
