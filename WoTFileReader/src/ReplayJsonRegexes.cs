using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace WoTFileReader;

/// <summary>Quellgenerierte Regex-Instanzen.</summary>
internal static partial class ReplayJsonRegexes
{
	/// <summary>Findet HTML- und XML-Tags.</summary>
	[GeneratedRegex(@"<[^>]*>")]
	public static partial Regex TagPattern { get; }

	/// <summary>Platzhalter nach dem ursprünglichen Muster %(Schlüssel)s bzw. %(Schlüssel)d.</summary>
	[GeneratedRegex(@"%\((\w+)\)([sd])")]
	public static partial Regex PlaceholderPattern { get; }
}
