namespace WoTFileReader.Storage;

/// <summary>
/// Enriched row stored in ReplayList, merging ReplaysCache stats with Vehicles metadata.
/// `@Map` is the old map key (numeric), `@MapName` is the geometry key (slug).
/// </summary>
/// <param name="Id">The replay identifier.</param>
/// <param name="DateTime">The date and time of the replay in "yyyy-MM-dd HH:mm" format.</param>
/// <param name="Map">The map tag (numeric string).</param>
/// <param name="MapName">The map name/slug (e.g. "01_karelia").</param>
/// <param name="Vehicle">The player's vehicle metadata, if known.</param>
/// <param name="Player">The player account name (or empty if summaries are missing).</param>
/// <param name="Outcome">The battle outcome.</param>
/// <param name="Damage">The damage dealt or null when no stats row exists.</param>
/// <param name="Assist">The assisted damage or null.</param>
/// <param name="Xp">The XP gained or null.</param>
/// <param name="Kills">The kills count or null.</param>
/// <param name="Spotted">The spotted count or null.</param>
/// <param name="Credits">The credits earned or null.</param>
/// <param name="Survived">Whether the player survived or null.</param>
/// <param name="Status">The replay status ("done", "incomplete", or null).</param>
/// <param name="ArenaUniqueId">The arena unique id if known.</param>
/// <param name="Path">The full path to the .wotreplay file if known.</param>
/// <param name="Mode">The battle mode string if known.</param>
/// <param name="RecorderMastery">The recorder mastery value if known.</param>
/// <param name="TankCount">The number of tanks in the vehicle list header (>=1).</param>
public record ReplayListItem(
    long Id,
    string DateTime,
    string Map,
    string MapName,
    VehicleInfo? Vehicle,
    string? Player,
    BattleOutcome Outcome,
    int? Damage,
    int? Assist,
    int? Xp,
    int? Kills,
    int? Spotted,
    int? Credits,
    bool? Survived,
    string? Status,
    long? ArenaUniqueId,
    string? Path,
    string? Mode,
    int? RecorderMastery,
    int TankCount = 1
)
{
}
