namespace WoTFileReader.GameData;

/// <summary>Everything the program learns about one game installation, read in a single pass.</summary>
/// <param name="Version">
/// Identifies the installation's data: scripts.pkg's size and last-write time, plus the format version so an
/// updated reader re-reads an unchanged installation instead of reusing its older output.
/// </param>
public record GameDataSnapshot(
    string Version,
    IReadOnlyList<AchievementDefinition> Achievements,
    IReadOnlyDictionary<int, string> BattleTypes,
    IReadOnlyDictionary<int, string> BonusTypes,
    IReadOnlyList<VehicleDefinition> Vehicles,
    IReadOnlyList<MissionDefinition> Missions);
