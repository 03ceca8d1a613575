/*
 * Fixed learning site addresses. All lists the four constants in declaration order for iteration.
 */
namespace WoTFileReader.Links;

// Lernseiten zu WoT-Themen.
public static class LearningSites
{
	public const string Tomato = "https://tomato.gg/";
	public const string WotRecord = "https://wot-record.com/";
	public const string TanksGg = "https://tanks.gg/";
	public const string StratSketch = "https://stratsketch.com/";

	public static readonly IReadOnlyList<string> All = [Tomato, WotRecord, TanksGg, StratSketch];
}
