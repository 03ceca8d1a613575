using WoTFileReader.GameData;

using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>The per-gameplay mask bits that placements carry.</summary>
public static class MapGameplayMask
{
	/// <summary>The gameplay names; a name's index is its mask bit.</summary>
	private static readonly string[] Names =
	[
		"ctf", "domination", "assault", "nations", "ctf2", "domination2", "assault2", "fallout", "fallout2", "fallout3",
		"fallout4", "ctf30x30", "domination30x30", "sandbox", "bootcamp", "epic", "maps_training", "rts", "rts_1x1",
		"rts_bootcamp", "comp7",
	];

	/// <summary>One bit, by the name's index; an unknown or missing name is bit 0.</summary>
	public static uint BitOf(string? gameplayId)
		=> 1u << Math.Max(0, gameplayId == null ? -1 : Array.IndexOf(Names, gameplayId));

	/// <summary>Whether a placement's mask includes the gameplay.</summary>
	public static bool Includes(uint mask, string? gameplayId) => (mask & BitOf(gameplayId)) != 0;

	/// <summary>
	/// One bit, by the space's own <c>spaceVisibilityFlags</c> table; a name the table does not
	/// carry falls back to <see cref="BitOf(string?)"/>.
	/// </summary>
	public static uint BitOf(string? gameplayId, IReadOnlyDictionary<string, int> flags)
		=> gameplayId != null && flags.TryGetValue(gameplayId, out var bit) ? 1u << bit : BitOf(gameplayId);

	/// <summary>The space's tag-to-bit table; empty when absent or unreadable.</summary>
	public static IReadOnlyDictionary<string, int> ReadFlags(byte[]? spaceSettings)
	{
		// Tags match case-insensitively here, unlike the ordinal lookup in Names.
		var flags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		if (spaceSettings is null)
			return flags;
		try
		{
			foreach(var flag in PackedXml.Parse(spaceSettings).Child("spaceVisibilityFlags")?.Children ?? [])
			{
				var tag = flag.ChildText("tag")?.Trim();
				var bit = VehicleArmorLoader.ParseNumber(flag.Child("bitIndex")?.Value);
				// The bit must be 0 to 31: BitOf shifts a uint by it, and C# masks the shift
				// count, so 32 would land back on bit 0. Empty tags are skipped, and a repeated
				// tag keeps its last bit.
				if (tag is { Length: > 0 } && bit is >= 0 and < 32)
					flags[tag] = (int)bit.Value;
			}
		}
		catch (Exception exception) when (ErrorLog.IsRecoverable(exception))
		{
			// A partial table is dropped, so every name falls back to the built-in bits together.
			flags.Clear();
		}
		return flags;
	}
}
