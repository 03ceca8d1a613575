/*
 * Data classes for one replay's battle result, with lowercase property names that match the JSON
 * keys, since System.Text.Json maps names as written by default. BattleResult holds the common
 * battle details, players and per-player vehicle rows. Its three JsonIgnore properties are never
 * read or written by the serializer and are filled elsewhere in code. VehicleResult.Sum folds a
 * player's several rows into one.
 */
using System.Text.Json.Serialization;

namespace WoTFileReader.ReplayData;

/// <summary>One replay's battle result.</summary>
public class BattleResult
{
    public long arenaUniqueID { get; set; }
    public BattleCommon? common { get; set; }
    public Dictionary<string, BattlePlayer>? players { get; set; }
    /// <summary>
    /// Each key maps to a list of rows rather than a single row, which is the shape
    /// VehicleResult.Sum takes as input.
    /// </summary>
    public Dictionary<string, List<VehicleResult>>? vehicles { get; set; }

    /// <summary>Personal data, left as raw JSON.</summary>
    public Dictionary<string, System.Text.Json.JsonElement>? personal { get; set; }

    /// <summary>Not part of the serialized result.</summary>
    [JsonIgnore] public RecorderStats? Recorder { get; set; }
    /// <summary>
    /// Like Recorder, this is skipped by the serializer, so it stays null after deserialization
    /// until code sets it.
    /// </summary>
    [JsonIgnore] public List<int>? RecorderAchievements { get; set; }
    [JsonIgnore] public Dictionary<string, VehicleData>? PostBattleVehicles { get; set; }
}

public class BattleCommon
{
    public int winnerTeam { get; set; }
    public int duration { get; set; }
    public int finishReason { get; set; }
    public int bonusType { get; set; }
    public int guiType { get; set; }
    public int arenaTypeID { get; set; }
    public long arenaCreateTime { get; set; }
}

public class BattlePlayer
{
    public string? realName { get; set; }
    public string? name { get; set; }
    public string? clanAbbrev { get; set; }
    public int team { get; set; }
}

public class VehicleResult
{
    public long accountDBID { get; set; }
    public int team { get; set; }
    public int typeCompDescr { get; set; }
    public int damageDealt { get; set; }
    public int damageAssistedRadio { get; set; }
    public int damageAssistedTrack { get; set; }
    public int damageAssistedStun { get; set; }
    public int damageBlockedByArmor { get; set; }
    public int damageReceived { get; set; }
    public int kills { get; set; }
    public int spotted { get; set; }
    public int shots { get; set; }
    public int directEnemyHits { get; set; }
    public int piercingEnemyHits { get; set; }
    public int xp { get; set; }
    public int credits { get; set; }
    public int capturePoints { get; set; }
    public int droppedCapturePoints { get; set; }
    public int mileage { get; set; }
    public int lifeTime { get; set; }
    public int health { get; set; }
    public int deathReason { get; set; }
    public int index { get; set; }
    public int deathCount { get; set; }
    public List<int>? achievements { get; set; }

    /// <summary>Totals one player's rows into one, summed per field. The death reason is the
    /// last row's, unless any row has -1. Achievements are merged without duplicates.</summary>
    public static VehicleResult Sum(IReadOnlyList<VehicleResult> tanks)
    {
        // A single row comes back as the same instance, not a copy, so changing the result changes
        // the input. An empty list is not handled here and throws at tanks[0] below.
        if (tanks.Count == 1) return tanks[0];
        // typeCompDescr, health and index are not listed, so they stay 0 in the total. The LINQ
        // int sums are checked and throw on overflow. For example, death reasons 3 then 5 give 5,
        // but 3 then -1 give -1. Achievements [1,2] and [2,3] give [1,2,3].
        return new VehicleResult
        {
            accountDBID = tanks[0].accountDBID,
            team = tanks[0].team,
            damageDealt = tanks.Sum(t => t.damageDealt),
            damageAssistedRadio = tanks.Sum(t => t.damageAssistedRadio),
            damageAssistedTrack = tanks.Sum(t => t.damageAssistedTrack),
            damageAssistedStun = tanks.Sum(t => t.damageAssistedStun),
            damageBlockedByArmor = tanks.Sum(t => t.damageBlockedByArmor),
            damageReceived = tanks.Sum(t => t.damageReceived),
            kills = tanks.Sum(t => t.kills),
            spotted = tanks.Sum(t => t.spotted),
            shots = tanks.Sum(t => t.shots),
            directEnemyHits = tanks.Sum(t => t.directEnemyHits),
            piercingEnemyHits = tanks.Sum(t => t.piercingEnemyHits),
            xp = tanks.Sum(t => t.xp),
            credits = tanks.Sum(t => t.credits),
            capturePoints = tanks.Sum(t => t.capturePoints),
            droppedCapturePoints = tanks.Sum(t => t.droppedCapturePoints),
            mileage = tanks.Sum(t => t.mileage),
            lifeTime = tanks.Sum(t => t.lifeTime),
            deathCount = tanks.Sum(t => t.deathCount),
            deathReason = tanks.Any(t => t.deathReason == -1) ? -1 : tanks[^1].deathReason,
            achievements = tanks.SelectMany(t => t.achievements ?? []).Distinct().ToList(),
        };
    }
}
