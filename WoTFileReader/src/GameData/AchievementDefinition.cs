namespace WoTFileReader.GameData;

/// <summary>Eine im Spiel erhältliche Auszeichnung.</summary>
public record AchievementDefinition(
    int Id,
    string Block,
    string Name,
    string Title,
    string Description,
    string IconPath);
