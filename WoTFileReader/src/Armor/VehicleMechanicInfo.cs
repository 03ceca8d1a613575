namespace WoTFileReader.Armor;

/// <summary>
/// A vehicle mechanic's identity + human-readable values.
/// </summary>
/// <param name="Key">Stable identifier of the mechanic.</param>
/// <param name="Name">Display name of the mechanic.</param>
/// <param name="Summary">Description of the mechanic.</param>
/// <param name="Values">Human-readable key/value pairs describing the mechanic.</param>
public sealed record VehicleMechanicInfo(
    string Key,
    string Name,
    string Summary,
    IReadOnlyList<MechanicValue> Values);
