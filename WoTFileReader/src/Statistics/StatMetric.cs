/*
 * Enumerations for matchmaking position, the statistic to compute, how to show its value and how
 * to sort results.
 */
using System;
namespace WoTFileReader.Statistics;
/// <summary>
/// AllSame covers a match in which every vehicle had the same tier, so there is no top or bottom.
/// </summary>
public enum MatchmakingSpot { Top, Middle, Bottom, AllSame }
public enum StatMetric
{
    Battles,
    ShareOfBattles,
    WinRate,
    SurvivalRate,
    AvgDamage,
    AvgAssist,
    AvgCombined,
    AvgBlocked,
    AvgKills,
    AvgSpotted,
    AvgXp,
    AvgCredits,
    TotalCredits,
    HitPierceRate,
    HitChassisShare,
    HitTurretShare,
    TakenPierceRate,
    TakenTurretShare,
    HitRate,
    PierceRate,
    DamageRatio,
    AvgDamageReceived,
    AvgLifeTime,
    AvgDuration,
    AvgMileage,
    DamagePerShot,
    DamagePerMinute,
    AvgShots,
}
/// <summary>
/// Absolute shows raw values, while Deviation and Index express a value relative to some baseline.
/// </summary>
public enum ValueMode
{
    Absolute,
    Deviation,
    Index,
}
/// <summary>
/// Natural keeps the dimension's own order instead of sorting by value.
/// </summary>
public enum StatSort
{
    ValueDescending,
    ValueAscending,
    Natural,
}
