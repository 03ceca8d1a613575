namespace WoTFileReader.Localization;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

// Kleiner Text-Dienst: deutsche Texte sind der Schlüssel.
// Sprache fest beim Start wählen (Tr.Use) – Rest der Anwendung unverändert auf Deutsch schreiben und L(...) drumlegen.
public static class Tr
{
	public const string German = "de";
	public const string English = "en";

	/// <summary>
	/// German until Use runs; German texts are the keys and need no dictionary.
	/// </summary>
	public static string Language { get; private set; } = German;

	private const string Resource = "WoTFileReader.Localization.en.json";
	private static Dictionary<string, string>? texts; // null = deutsch (kein Wörterbuch nötig)

	// Sprache wählen: gespeicherte Wahl gewinnt, sonst System (de → deutsch, sonst englisch). Setzt auch die .NET-Culture.
	public static void Use(string? language)
	{
		CultureInfo oldUi = CultureInfo.CurrentUICulture;
		// Null or unknown input follows the system UI language: "de" gives German, anything else
		// English.
		Language = language == German || language == English
			? language
			: (oldUi.TwoLetterISOLanguageName == German ? German : English);
		// Throws if the English resource is missing or deserialises to null.
		texts = Language == English ? LoadEnglish() : null;

		// Culture muss zur Sprache passen.
		if (oldUi.TwoLetterISOLanguageName != Language)
		{
			// Runs only when the languages differ, so a matching system culture such as de-AT
			// keeps its regional formats.
			CultureInfo culture = CultureInfo.GetCultureInfo(Language == English ? "en-GB" : "de-DE");
			// Defaults also cover threads started later.
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = culture;
		}
	}

	public static Dictionary<string, string> LoadEnglish()
	{
		using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)
			?? throw new InvalidOperationException(Resource + " fehlt");
		return JsonSerializer.Deserialize(stream, TrJsonContext.Default.DictionaryStringString)
			?? throw new InvalidOperationException(Resource + " ist leer");
	}

	/// <summary>
	/// German mode and missing keys return the key, so untranslated texts show in German.
	/// </summary>
	public static string L(string text) => texts != null && texts.TryGetValue(text, out string? translated) ? translated : text;

	/// <summary>
	/// Translates first, then formats, so every placeholder must also appear in the English text.
	/// </summary>
	public static string L(string text, params object[] args)
		=> string.Format(CultureInfo.CurrentCulture, L(text), args);
}

[JsonSerializable(typeof(Dictionary<string, string>))]
internal partial class TrJsonContext : JsonSerializerContext;
