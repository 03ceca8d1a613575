/*
 * Per-vehicle replay entry whose property names match the JSON keys directly. The int fields go
 * through LenientInt32Converter, and isAlive and isTeamKiller are stored as ints, not bools.
 */
namespace WoTFileReader.ReplayData;

using System.Text.Json.Serialization;

public class VehicleData
{
	public string? vehicleType { get; set; }

	public string? name { get; set; }

	public string? fakeName { get; set; }

	public string? clanAbbrev { get; set; }

	[JsonConverter(typeof(LenientInt32Converter))]
	public int team { get; set; }

	[JsonConverter(typeof(LenientInt32Converter))]
	public int maxHealth { get; set; }

	[JsonConverter(typeof(LenientInt32Converter))]
	public int isAlive { get; set; }

	[JsonConverter(typeof(LenientInt32Converter))]
	public int isTeamKiller { get; set; }

	public List<int>? personalMissionIDs { get; set; }
}
