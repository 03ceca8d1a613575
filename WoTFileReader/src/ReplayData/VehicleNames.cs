/*
 * BaseTag strips a trailing "_7x7". Pretty drops everything up to and including the first colon or
 * hyphen and turns underscores into spaces, so "a:T_34" becomes "T 34".
 */
namespace WoTFileReader.ReplayData;

public static class VehicleNames
{
	private const string VariantSuffix = "_7x7";

	public static string BaseTag(string tag)
		=> tag.EndsWith(VariantSuffix, StringComparison.Ordinal) ? tag[..^VariantSuffix.Length] : tag;

	public static string Pretty(string tag)
	{
		if (string.IsNullOrEmpty(tag))
		{
			return "";
		}

		int idx = tag.IndexOfAny([':', '-']);
		string id = idx >= 0 ? tag[(idx + 1)..] : tag;

		return id.Replace('_', ' ');
	}
}
