/*
 * Builds deep links for player and tank pages. Player returns null when the region can't be
 * derived or the name is empty. Tank only needs a positive tank id and falls back to "EU".
 */
namespace WoTFileReader.Links;

using System.Globalization;
using System.Text;

// Tomato.GG-Deeplinks. Die Region leitet sich ausschließlich aus der AccountID ab.
public static class TomatoLinks
{
	private const string BaseUrl = "https://tomato.gg";

	/// <summary>
	/// Example: 1_234_567_890 gives "NA". Negative ids, ids below 500 million and ids from 3
	/// billion up give null.
	/// </summary>
	public static string? Region(long accountId) => accountId switch
	{
		>= 0     and < 500_000_000L    => null, // nicht interpretierbar
		>= 500_000_000L  and < 1_000_000_000L => "EU",
		>= 1_000_000_000L and < 2_000_000_000L => "NA",
		>= 2_000_000_000L and < 3_000_000_000L => "ASIA",
		_ => null,
	};

	public static string? Player(string name, long accountId)
		=> Region(accountId) is { } region && !string.IsNullOrEmpty(name)
			? $"{BaseUrl}/stats/{region}/{Uri.EscapeDataString(name)}={accountId.ToString(CultureInfo.InvariantCulture)}"
			: null;

	public static string? Tank(int? tankId, string tankName, long accountId)
		=> tankId is > 0
			? $"{BaseUrl}/tanks/{tankId.Value.ToString(CultureInfo.InvariantCulture)}/{slug(tankName)}/{Region(accountId) ?? "EU"}"
			: null;

	/// <summary>
	/// Example: "T-34 / 85" becomes "t-34-85". Each run of non-alphanumeric characters collapses
	/// into one hyphen, and an empty result becomes "tank".
	/// </summary>
	private static string slug(string name)
	{
		StringBuilder builder = new();
		foreach (char c in (name ?? "").ToLowerInvariant())
		{
			if (char.IsAsciiLetterOrDigit(c))
			{
				builder.Append(c);
			}
			else if (builder.Length > 0 && builder[^1] != '-')
			{
				builder.Append('-');
			}
		}

		string slug = builder.ToString().Trim('-');
		return slug.Length > 0 ? slug : "tank";
	}
}
