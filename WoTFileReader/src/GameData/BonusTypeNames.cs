/*
 * Builds a lookup from numeric battle type to display name from three sources in order. The fixed
 * table comes first, client texts then overwrite it, and client constants only fill ids that are
 * still missing. Texts that are blank, only quotes, contain "%(" or equal "Unknown" are skipped,
 * so the earlier name stays.
 */
namespace WoTFileReader.GameData;

public static class BonusTypeNames
{
	// Bekannte Gameplay-Typen.
	private static readonly Dictionary<int, string> Known = new()
	{
		[14] = "Tournament",
		[15] = "Clan Tournament",
		[23] = "Bootcamp",
		[25] = "Grand Battle Training",
		[26] = "Special Event",
		[28] = "Frontline Training",
		[30] = "Steel Hunter (Platoon)",
		[31] = "Tournament",
		[32] = "Battle of Bloggers",
		[33] = "Event Battle",
		[34] = "Steel Hunter Training",
		[35] = "Steel Hunter Training (Platoon)",
		[36] = "Weekend Brawl",
		[39] = "Art of Strategy",
		[40] = "Art of Strategy 1v1",
		[41] = "Strategist Training",
		[42] = "Arcade Mode",
		[46] = "Random Battle",
		[47] = "Onslaught Tournament",
		[48] = "Onslaught Training",
		[100] = "Story Mode: Tutorial",
		[101] = "Halloween Event",
		[102] = "Last Stand Event",
		[103] = "Black Signal",
		[104] = "Story Mode",
	};

	public static Dictionary<int, string> Build(
		IReadOnlyDictionary<int, string> clientTexts,
		IReadOnlyDictionary<string, long> clientConstants)
	{
		Dictionary<int, string> result = new(Known);

		foreach ((int id, string text) in clientTexts)
		{
			if (usable(text) is { } name)
			{
				result[id] = name; // Client-Texte schlagen die bekannte Tabelle
			}
		}

		// Konstanten füllen nur Lücken, mit einem aus dem Konstantennamen abgeleiteten Text
		foreach ((string name, long id) in clientConstants ?? new Dictionary<string, long>())
		{
			// Ids of zero or less, or above int.MaxValue, are dropped, so the cast to int never
			// wraps.
			if (id > 0 && id <= int.MaxValue && !result.ContainsKey((int)id))
			{
				result[(int)id] = pretty(name);
			}
		}

		return result;
	}

	private static string? usable(string? text)
	{
		string display = text?.Trim().Trim('"').Trim() ?? "";

		return display.Length > 0 && !display.Contains("%(") && display != "Unknown" ? display : null;
	}

	/// <summary>
	/// Example: "SOME_EVENT_2" becomes "Some Event 2". A part of up to three characters that
	/// contains a digit keeps its case, so "1V1" stays as it is.
	/// </summary>
	private static string pretty(string constant) =>
		string.Join(' ', constant.Split('_', StringSplitOptions.RemoveEmptyEntries)
			.Select(part => part.Length <= 3 && part.Any(char.IsDigit)
				? part
				: char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
}
