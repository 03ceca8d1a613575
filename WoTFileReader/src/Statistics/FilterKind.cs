/*
 * Fields that statistics can filter battles by.
 */
namespace WoTFileReader.Statistics;
public enum FilterKind
{
    Player,
    Vehicle,
    Mode,
    Tier,
    VehicleClass,
    Nation,
    Year,
    Map,
    Outcome,
    Survival,
    Spot,
    Last,
    Date,
}
