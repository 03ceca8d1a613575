namespace WoTFileReader.Storage;

/// <summary>
/// A row stored in the Vehicles table.
/// </summary>
/// <param name="Tag">The vehicle tag used as the key (e.g. "ussr-KV-1" or "T34").</param>
/// <param name="Name">The vehicle name.</param>
/// <param name="ShortName">The vehicle short name (e.g. "KV-1" or "T34").</param>
/// <param name="Tier">The vehicle tier (1-10), if known.</param>
/// <param name="VehicleClass">The vehicle class string, if known.</param>
public record VehicleInfo(string Tag, string? Name, string? ShortName, int? Tier, string? VehicleClass)
{
}
