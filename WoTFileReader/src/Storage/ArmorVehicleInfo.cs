namespace WoTFileReader.Storage;

/// <summary>
/// A row for ArmorExplorer, combining Vehicles metadata + Played aggregation.
/// </summary>
/// <param name="Tag">The vehicle tag.</param>
/// <param name="Name">The vehicle name.</param>
/// <param name="Nation">The vehicle nation / faction.</param>
/// <param name="Tier">The vehicle tier.</param>
/// <param name="VehicleClass">The vehicle class.</param>
/// <param name="Played">The number of replays played with this vehicle.</param>
/// <param name="ShortName">The vehicle short name.</param>
public record ArmorVehicleInfo(
    string Tag,
    string Name,
    string Nation,
    int Tier,
    string VehicleClass,
    int Played,
    string? ShortName = null
)
{
}
