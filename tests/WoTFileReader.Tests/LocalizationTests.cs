/*
 * Guards the translations. Every German text passed to Tr.L in the library and app sources, and
 * every text written as {x:Tr …} in their views, needs an entry in en.json with the same
 * placeholders. Switching to English must change both Tr.L results and the main window's tab
 * headers. Tests that switch the language restore German and the four culture settings in a
 * finally block.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.Localization;
using WoTFileReader.Settings;
using Xunit;

namespace WoTFileReader.Tests;

[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public sealed class LocalizationCollection;

// Tr.Use switches the language and culture for the whole process, so these tests run alone.
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests
{
	/// <summary>
	/// Matches composite format items such as "{0}", "{1:N0}" or "{0,5}". In "Seite {0:N0} von
	/// {1:N0}" it finds "{0:N0}" and "{1:N0}".
	/// </summary>
	private static readonly Regex placeholder = new(@"\{\d+(?:,[^}]*)?(?::[^}]*)?\}");
	/// <summary>
	/// Matches one string argument: either a verbatim literal with doubled quotes (group v), or a
	/// regular literal with backslash escapes and no raw line break (group r).
	/// </summary>
	private const string literal = @"\s*(?:@""(?<v>(?:[^""]|"""")*)""|""(?<r>(?:[^""\\\n]|\\.)*)"")";
	private static readonly Regex trCall = new(@"(?<!\w)Tr\.L\(" + literal);
	// Files with "using static ...Tr;" call L("…") directly.
	private static readonly Regex bareCall = new(@"(?<![\w.])L\(" + literal);
	/// <summary>
	/// Takes the text of {x:Tr 'quoted'} (group q, where backslash escapes are allowed) or of {x:Tr
	/// unquoted} (group u, up to the closing brace).
	/// </summary>
	private static readonly Regex markup = new(@"\{\w+:Tr\s+(?:'(?<q>(?:[^'\\]|\\.)*)'|(?<u>[^}']*))\}");

	[Fact]
	public void EveryTextInTheSourcesHasAnEnglishEntry()
	{
		Dictionary<string, string> english = Tr.LoadEnglish();
		List<string> missing = sourceTexts()
			.Where(t => t.Key.Length > 0 && !english.ContainsKey(t.Key))
			.Select(t => $"{t.Where}: \"{t.Key.Replace("\n", "\\n")}\"")
			.ToList();
		Assert.True(missing.Count == 0, $"{missing.Count} texts without an entry in en.json:\n" + string.Join("\n", missing));
	}

	[Fact]
	public void EveryEntryKeepsThePlaceholdersOfItsKey()
	{
		// Placeholders are compared after sorting, so an English text may reorder them but may not
		// drop, add or change one.
		List<string> wrong = Tr.LoadEnglish()
			.Where(e => !placeholders(e.Key).SequenceEqual(placeholders(e.Value)))
			.Select(e => $"\"{e.Key}\" → \"{e.Value}\"")
			.ToList();
		Assert.True(wrong.Count == 0, "Placeholders differ:\n" + string.Join("\n", wrong));
	}

	[Fact]
	public void UseEnglishGivesTheEnglishText()
	{
		CultureInfo culture = CultureInfo.CurrentCulture, ui = CultureInfo.CurrentUICulture;
		CultureInfo? defaultCulture = CultureInfo.DefaultThreadCurrentCulture, defaultUi = CultureInfo.DefaultThreadCurrentUICulture;
		try
		{
			Tr.Use("en");
			// With English in use, the key's {0:N0} and {1:N0} put 3 and 7 into the English
			// sentence.
			Assert.Equal("Page 3 of 7", Tr.L("Seite {0:N0} von {1:N0}", 3, 7));
		}
		finally
		{
			Tr.Use("de");
			(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, ui);
			(CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (defaultCulture, defaultUi);
		}
	}

	[AvaloniaFact]
	public void MainWindowStartedWithEnglishInTheSettingsShowsEnglishTabs()
	{
		CultureInfo culture = CultureInfo.CurrentCulture, ui = CultureInfo.CurrentUICulture;
		CultureInfo? defaultCulture = CultureInfo.DefaultThreadCurrentCulture, defaultUi = CultureInfo.DefaultThreadCurrentUICulture;
		new SettingsStore().Save(new AppSettings { Language = "en" });
		MainWindowViewModel? viewModel = null;
		try
		{
			// As Program.Main and App start: the saved language first, then the main window.
			Tr.Use(new SettingsStore().Load().Language);
			viewModel = new MainWindowViewModel();
			var window = new MainWindow { DataContext = viewModel };
			window.Show();
			TabControl tabs = window.GetLogicalDescendants().OfType<TabControl>().Single(t => t.Classes.Contains("main"));
			Assert.Equal(["Battles", "Statistics", "Heatmaps", "Vehicles", "Comparison", "Settings", "Help"],
				tabs.Items.OfType<TabItem>().Select(t => t.Header as string));
			window.Close();
		}
		finally
		{
			viewModel?.Dispose();
			Tr.Use("de");
			(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, ui);
			(CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (defaultCulture, defaultUi);
		}
	}

	private static IEnumerable<string> placeholders(string text)
		=> placeholder.Matches(text).Select(m => m.Value).Order(StringComparer.Ordinal);

	// Every Tr.L("…") literal in the C# and every {x:Tr …} text in the views of the library and the app.
	private static IEnumerable<(string Key, string Where)> sourceTexts()
	{
		string root = AppContext.BaseDirectory;
		// Climbs from the test output folder until a folder holds a .slnx file. GetDirectoryName
		// gives null at the drive root, which ends the search with an exception.
		while (Directory.GetFiles(root, "*.slnx").Length == 0)
			root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
				?? throw new DirectoryNotFoundException("No .slnx above " + AppContext.BaseDirectory);
		foreach (string folder in new[] { "WoTFileReader/src", "WoTFileReader.App/src" })
		foreach (string file in Directory.EnumerateFiles(Path.Combine(root, folder), "*.*", SearchOption.AllDirectories))
		{
			string text = File.ReadAllText(file);
			IEnumerable<(Match Match, string Key)> found;
			if (file.EndsWith(".cs"))
			{
				IEnumerable<Match> calls = trCall.Matches(text);
				if (text.Contains("using static WoTFileReader.Localization.Tr;"))
					calls = calls.Concat(bareCall.Matches(text));
				// In verbatim text, "" turns back into one quote; in regular text, escapes such as
				// \n are unescaped. Either way the key then matches the runtime string.
				found = calls.Select(m => (m, m.Groups["v"].Success ? m.Groups["v"].Value.Replace("\"\"", "\"") : Regex.Unescape(m.Groups["r"].Value)));
			}
			else if (file.EndsWith(".axaml"))
			{
				// Comments are blanked with spaces of the same length, so commented-out markup is
				// skipped while match positions and line numbers stay right.
				text = Regex.Replace(text, "<!--.*?-->", c => new string(' ', c.Length), RegexOptions.Singleline);
				// Each backslash escape is replaced by the escaped character, and then XML
				// entities such as &amp; are decoded.
				found = markup.Matches(text).Select(m => (m, WebUtility.HtmlDecode(Regex.Replace(
					m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["u"].Value.Trim(), @"\\(.)", "$1"))));
			}
			else
				continue;
			foreach ((Match m, string key) in found)
				yield return (key, $"{Path.GetRelativePath(root, file)}:{text.AsSpan(0, m.Index).Count('\n') + 1}");
		}
	}
}
