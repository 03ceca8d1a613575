using WoTFileReader.Replay;
using WoTFileReader.Storage;

namespace WoTFileReader.Statistics;

/// <summary>Ein ausgewerteter Kampf: eine Zeile pro Spieler aus einem Replay.</summary>
public record BattleFact(
    long ReplayId,
    DateTime? Date,
    string Player,
    string Map,
    string Mode,
    string VehicleTag,
    string VehicleName,
    int Tier,
    string VehicleClass,
    string Nation,
    bool HasResult,
    BattleOutcome Outcome,
    int? Damage,
    int? Assist,
    int? Xp,
    int? Credits,
    int? Kills,
    int? Spotted,
    int? Blocked,
    bool? Survived,
    int? Duration,
    int? MinTier,
    int? MaxTier,
    int Mastery,
    HitCounts? HitsDealt = null,
    HitCounts? HitsTaken = null,
    int? Shots = null,
    int? DirectHits = null,
    int? Piercings = null,
    int? DamageReceived = null,
    int? LifeTime = null,
    int? Mileage = null)
{
    /// <summary>Abstand: eigenes Tier minus höchstes Tier des Spanns. 0 = Top-Tier.</summary>
    public int? TierGap => HasResult && Tier > 0 && MaxTier is { } mx ? Tier - mx : null;

    /// <summary>Position innerhalb des Tier-Spans.</summary>
    public MatchmakingSpot? Spot =>
        HasResult && Tier > 0 && MinTier is { } lo && MaxTier is { } hi
            ? lo == hi ? MatchmakingSpot.AllSame
            : Tier >= hi ? MatchmakingSpot.Top
            : Tier <= lo ? MatchmakingSpot.Bottom
            : MatchmakingSpot.Middle
            : null;
}
