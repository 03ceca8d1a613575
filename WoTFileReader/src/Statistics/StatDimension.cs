/*
 * Dimensions by which statistics group battles, from vehicle down to a rolling window.
 */
namespace WoTFileReader.Statistics;
public enum StatDimension
{
    Vehicle,
    Map,
    Tier,
    Nation,
    VehicleClass,
    Mode,
    Outcome,
    MatchmakingPosition,
    TierGap,
    Mastery,
    Year,
    Month,
    Weekday,
    Hour,
    Rolling,
}
