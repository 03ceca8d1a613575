/*
 * JSON shape of a replay's summary block. Explicit property names let the C# names differ, for
 * example "clientVersionFromExe" fills ClientVersion. Vehicles maps each key to its per-vehicle
 * data.
 */
namespace WoTFileReader.ReplayData;

using System.Text.Json.Serialization;

public class ReplayOverview
{
	[JsonPropertyName("playerName")]
	public string? PlayerName { get; set; }

	[JsonPropertyName("mapName")]
	public string? MapName { get; set; }

	[JsonPropertyName("mapDisplayName")]
	public string? MapDisplayName { get; set; }

	[JsonPropertyName("playerVehicle")]
	public string? PlayerVehicle { get; set; }

	/// <summary>
	/// Kept as the raw string and not parsed. Inside this class the name hides the System.DateTime
	/// type.
	/// </summary>
	[JsonPropertyName("dateTime")]
	public string? DateTime { get; set; }

	[JsonPropertyName("gameplayID")]
	public string? GameplayID { get; set; }

	[JsonPropertyName("battleType")]
	public int BattleType { get; set; }

	[JsonPropertyName("hasMods")]
	public bool HasMods { get; set; }

	[JsonPropertyName("playerID")]
	public long PlayerID { get; set; }

	[JsonPropertyName("clientVersionFromExe")]
	public string? ClientVersion { get; set; }

	[JsonPropertyName("serverName")]
	public string? ServerName { get; set; }

	[JsonPropertyName("vehicles")]
	public Dictionary<string, VehicleData>? Vehicles { get; set; }

	/// <summary>
	/// Each missing text field prints as "n. A.". PlayerID, ServerName, ClientVersion and Vehicles
	/// are left out.
	/// </summary>
	public override string ToString() => $"Name: {PlayerName ?? "n. A."}, "
		+ $"Map: {MapName ?? "n. A."}, MapDisplayName: {MapDisplayName ?? "n. A."}, "
		+ $"Tank: {PlayerVehicle ?? "n. A."}, Date: {DateTime ?? "n. A."}, "
		+ $"ID: {GameplayID ?? "n. A."}, Type: {BattleType}, Mods: {HasMods}";
}
