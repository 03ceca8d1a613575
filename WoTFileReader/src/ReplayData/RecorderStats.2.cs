/*
 * Holds one recorder's battle-result figures as a flat set of settable properties, which
 * ReplayJsonContext registers for source-generated JSON reading. Two read-only properties derive
 * credit totals on each access. BattleCredits chooses between the plain amount and the
 * premium-scaled amount. NetCredits starts from BattleCredits, adds PiggyBank and subtracts six
 * cost fields. PerTank nests the same type, while Interactions, MissionProgress and
 * OperationPoints hold the small helper classes declared below.
 */
using System.Collections.Generic;

#nullable enable

namespace WoTFileReader.ReplayData;

/// <summary>
/// Minimaler POCO für rec_battle_results.
/// </summary>
internal sealed class RecorderStats
{
    public int TypeCompDescr { get; set; }
    public int TankIndex { get; set; }
    public int DeathCount { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null unless entries are assigned; each entry is a full
    /// RecorderStats of its own.
    /// </summary>
    public List<RecorderStats> PerTank { get; set; }

    // ---- Persönliche Daten ----
    public bool IsPremium { get; set; }
    /// <summary>
    /// BattleCredits returns this value unchanged only when IsPremium is false.
    /// </summary>
    public int Credits { get; set; }
    /// <summary>
    /// Read by BattleCredits only when IsPremium is true, in place of Credits.
    /// </summary>
    public int OriginalCredits { get; set; }
    public int EventCredits { get; set; }
    public int RepairCost { get; set; }
    public int AmmoCost { get; set; }
    public int AmmoCostGold { get; set; }
    public int ConsumablesCost { get; set; }
    public int ConsumablesCostGold { get; set; }
    public int BoostersCost { get; set; }
    /// <summary>
    /// Example for NetCredits: BattleCredits 60000, PiggyBank 1000, RepairCost 8000, AmmoCost 5000
    /// and ConsumablesCost 2000, with no gold or booster costs, give 46000.
    /// </summary>
    public int PiggyBank { get; set; }
    public int Crystal { get; set; }
    /// <summary>
    /// BattleCredits multiplies OriginalCredits by this value in int and then divides by 100, so
    /// 40000 at 150 gives 60000, and any remainder is truncated toward zero.
    /// </summary>
    public int PremiumCreditsFactor100 { get; set; }

    /// <summary>Berechnet: BattleCredits + PiggyBank abzüglich Reparatur-, Munitions-, Verbrauchsmittel- und Booster-Kosten</summary>
    public int NetCredits => BattleCredits
                          + PiggyBank
                          - RepairCost - AmmoCost - AmmoCostGold
                          - ConsumablesCost - ConsumablesCostGold - BoostersCost;

    /// <summary>Berechnet: originalCredits * premiumCreditsFactor100 / 100 (bei Premium)</summary>
    public int BattleCredits => IsPremium ? OriginalCredits * PremiumCreditsFactor100 / 100 : Credits;

    // ---- Experience ----
    public int Xp { get; set; }
    public int OriginalXp { get; set; }
    public int FreeXp { get; set; }
    public int DailyXpFactor10 { get; set; }
    public int PremiumXpFactor100 { get; set; }

    // ---- Schüsse & Treffer ----
    public int Shots { get; set; }
    public int DirectHits { get; set; }
    public int Piercings { get; set; }
    public int ExplosionHits { get; set; }
    public int DamageDealt { get; set; }
    public int SniperDamageDealt { get; set; }
    public int DirectHitsReceived { get; set; }
    public int PiercingsReceived { get; set; }
    public int NoDamageDirectHitsReceived { get; set; }
    public int ExplosionHitsReceived { get; set; }
    public int DamageBlocked { get; set; }
    public int DamageReceived { get; set; }
    public int PotentialDamageReceived { get; set; }

    // ---- Team & Material ----
    public int TeamDamageDealt { get; set; }
    public int TeamKills { get; set; }
    public int Damaged { get; set; }
    public int Kills { get; set; }
    public int Spotted { get; set; }
    public int AssistRadio { get; set; }
    public int AssistTrack { get; set; }
    public int AssistStun { get; set; }
    public int CapturePoints { get; set; }
    public int DroppedCapturePoints { get; set; }

    // ---- Events & Leaderboards ----
    public int Mileage { get; set; }
    public int LifeTime { get; set; }
    public int DeathReason { get; set; }
    public int MarkOfMastery { get; set; }
    public int MarksOnGun { get; set; }
    /// <summary>
    /// Like ActiveMissions, MissionProgress and OperationPoints, this list has no initializer and
    /// stays null when not assigned.
    /// </summary>
    public List<EnemyInteraction> Interactions { get; set; }
    public List<int> ActiveMissions { get; set; }
    public List<MissionProgress> MissionProgress { get; set; }
    public List<OperationPoints> OperationPoints { get; set; }
}

/// <summary>
/// Per-opponent record held in RecorderStats.Interactions.
/// </summary>
internal sealed class EnemyInteraction
{
    public ulong IGR { get; set; }
    public int SpottingStatus { get; set; }
    public int RammingStatus { get; set; }
    public int DamageDealt { get; set; }
    public bool IsKill { get; set; }
    public int VictimVehicleId { get; set; }
    public int AttackReason { get; set; }
    public int EquipmentId { get; set; }
    public float RammingMyHp { get; set; }
    public float RammingHisHp { get; set; }
    public int WhoSpotted { get; set; }
}

/// <summary>
/// Entry of RecorderStats.MissionProgress, holding a condition flag, a completion percentage and a
/// completed flag.
/// </summary>
internal sealed class MissionProgress
{
    public int MissionProgressId { get; set; }
    public bool ConditionCurrentValue { get; set; }
    public int CompletionPercent { get; set; }
    public bool Completed { get; set; }
}

/// <summary>
/// Key and point pair held in RecorderStats.OperationPoints.
/// </summary>
internal sealed class OperationPoints
{
    public int Key { get; set; }
    public int Points { get; set; }
}
