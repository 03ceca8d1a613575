/*
 * Drives the battle window and its view model over one database that is imported on first use from
 * replays written into a shared temporary folder. open() picks a replay row by predicate, shows
 * the window bound to a new BattleDetailsViewModel and awaits its loading. texts() and shownTab()
 * then read what a user would see. Tests find controls by name, tag or type and assert on visible
 * text, sort order, timeline segments, the launch of the installation's executable and layout
 * bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GameStandIn;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>The battle window with its view model over a database imported from stand-in replays (battle 0 a victory
/// with the mission completed, battle 1 a defeat, battle 2 unfinished, battle 3 a defeat with a second tank), as the main
/// window opens it.</summary>
public class BattleWindowTests
{
	/// <summary>
	/// These fields are static, so every test in the class shares one folder, one game and one
	/// database.
	/// </summary>
	static readonly string folder = Directory.CreateTempSubdirectory("wfr-battlewindow-").FullName;
	static readonly string game = Path.Combine(folder, "game");
	static readonly string dbPath = Path.Combine(folder, "replays.db");
	/// <summary>
	/// Lazy over a Task makes the import run once, however many tests await it. The first test to
	/// call open() pays for it.
	/// </summary>
	static readonly Lazy<Task<List<ReplayRow>>> imported = new(async () =>
	{
		InstallationWriter.Write(game);
		var replays = Path.Combine(game, "replays");
		// Two finished battles, then an unfinished one and one with a second tank, written with
		// the numbers 2 and 3.
		ReplayWriter.WriteBattles(replays, 2);
		ReplayWriter.WriteBattle(Path.Combine(replays, "unfinished.wotreplay"), 2, finished: false);
		ReplayWriter.WriteBattle(Path.Combine(replays, "twotanks.wotreplay"), 3, secondTank: true);
		using var db = new ReplayDatabase(dbPath);
		// Game definitions are stored in the database before the replays are imported into it.
		new GameDataService().Refresh(db, game);
		await new ExtractReplayData().ImportAsync([replays], recursive: true, storeRaw: false, db);
		// Rows are sorted by path with ordinal comparison, so First(which) picks the same row each
		// run when several match, as the two defeats do.
		return new ReplayQueries(dbPath).GetReplays().OrderBy(r => r.Path, StringComparer.Ordinal).Select(r => new ReplayRow(r)).ToList();
	});

	static async Task<(BattleWindow Window, BattleDetailsViewModel Vm)> open(Func<ReplayRow, bool> which)
	{
		// First throws when no row matches the predicate.
		var row = (await imported.Value).First(which);
		var queries = new ReplayQueries(dbPath);
		var vm = new BattleDetailsViewModel { Replay = new ReplayViewModel(row.Item.Path!, game, queries) };
		var window = new BattleWindow { DataContext = vm };
		window.Show();
		// The window is shown before loading, so its bindings are live when the view model fills
		// in.
		await vm.LoadAsync(row, queries);
		Dispatcher.UIThread.RunJobs();
		return (window, vm);
	}

	static List<string> texts(Visual root)
	{
		Dispatcher.UIThread.RunJobs();
		// Pending UI jobs run first so the text reflects the latest state. Only TextBlocks that
		// are effectively visible and have text count, which leaves out the contents of hidden
		// tabs.
		return root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Text != null).Select(t => t.Text!).ToList();
	}

	static List<string> shownTab(BattleWindow window, BattleDetailsViewModel vm, int tab)
	{
		vm.SelectedTab = tab;
		// Reading only inside the TabControl named "Tabs" keeps the header's text out of the tab's
		// list.
		return texts(window.FindControl<TabControl>("Tabs")!);
	}

	[AvaloniaFact]
	public async Task VictoryShowsResultPersonalLinesTeamsCreditsAndMission()
	{
		var (window, vm) = await open(r => r.Item.Outcome == BattleOutcome.Victory);

		Assert.Contains(Tr.L("SIEG!"), texts(window));
		Assert.Contains(Tr.L("Credits (nach Kosten)"), shownTab(window, vm, 0));
		Assert.Superset(new HashSet<string> { "Stand_In [STND]", "Ally_One [STND]", "Enemy_One [FOE]", "Enemy_Two [FOE]" }, shownTab(window, vm, 1).ToHashSet());
		var details = shownTab(window, vm, 2);
		Assert.Contains(Tr.L("Verdient im Gefecht"), details);
		Assert.Contains("Stand-in Mission", details);
		Assert.Contains(Tr.L("erfüllt – Mission abgeschlossen ✓"), details);
		Assert.Contains(Tr.L("Operationspunkte"), details);
		window.Close();
		// With rows sorted by path, this opens the first defeat.
		var (defeat, defeatVm) = await open(r => r.Item.Outcome == BattleOutcome.Defeat);
		Assert.Contains(Tr.L("in diesem Gefecht nicht erfüllt"), shownTab(defeat, defeatVm, 2));
		defeat.Close();
	}

	[AvaloniaFact]
	public async Task SortingByDamageReordersATeamAndSelectingAPlayerOpensTheDetails()
	{
		var (window, vm) = await open(r => r.Item.Outcome == BattleOutcome.Victory);
		vm.SelectedTab = 1;
		Dispatcher.UIThread.RunJobs();
		// The sort button for the damage column is found by its Tag, not by its label.
		var damage = window.GetVisualDescendants().OfType<Button>().First(b => b.Tag is TeamColumn.Damage);

		// The first click sorts the allied team ascending by damage, putting Ally_One before
		// Stand_In. The second click reverses it, and that order is checked through the ListBox's
		// items.
		damage.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		var ascending = vm.AlliedTeam.Select(p => p.Name).ToList();
		damage.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

		Assert.Equal(["Ally_One [STND]", "Stand_In [STND]"], ascending);
		Assert.Equal(["Stand_In [STND]", "Ally_One [STND]"], window.FindControl<ListBox>("AlliedList")!.Items.Cast<PlayerRow>().Select(p => p.Name));
		// Selecting the first enemy row opens the player details that the next assertions look
		// for.
		window.FindControl<ListBox>("EnemyList")!.SelectedIndex = 0;
		var shown = texts(window);
		Assert.Contains(Tr.L("Erhaltener Schaden"), shown);
		Assert.Contains(Tr.L("Spieler auf Tomato.gg"), window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).Select(b => b.Content));
		window.Close();
	}

	[AvaloniaFact]
	public async Task ABattleInTwoTanksShowsBothTanksAndTheirSpansOnTheTimeline()
	{
		var (window, vm) = await open(r => r.Item.Path!.EndsWith("twotanks.wotreplay"));
		// The replay file itself is loaded as well, beyond the database row, before the tanks and
		// timeline are checked.
		await vm.Replay!.LoadAsync();

		var shown = shownTab(window, vm, 0);
		// Only one ComboBox is visible. Its first item is skipped, and the remaining ones are the
		// two tanks in order of use.
		Assert.Equal(["SI Medium", "SI Heavy"], window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.IsEffectivelyVisible).Items.Cast<TankChoice>().Skip(1).Select(c => c.Label));
		Assert.Superset(new HashSet<string> { "Stand-in Medium", "Stand-in Heavy", Tr.L("Gesamt") }, shown.ToHashSet());
		Assert.Contains(texts(window), t => t.StartsWith(Tr.L("{0}× zerstört, am Ende am Leben", 1)));
		// The timeline runs on the battle's clock, from the end of the countdown.
		double respawn = ReplayWriter.Respawn - ReplayWriter.BattleStart, end = ReplayWriter.BattleEnd - ReplayWriter.BattleStart;
		Assert.Equal([("SI Medium", 0, respawn), ("SI Heavy", respawn, end)],
			window.GetVisualDescendants().OfType<TankTimeline>().Single().Segments!.Select(s => (s.Label, s.Start, s.End)));
		window.Close();
	}

	[AvaloniaFact]
	public async Task ABattleWithoutResultsShowsTheMessageInsteadOfTheTabs()
	{
		var (window, vm) = await open(r => r.Item.Status == "incomplete");

		Assert.Contains(vm.Message, texts(window));
		// For a battle without results, the first three tabs are hidden.
		Assert.All(window.FindControl<TabControl>("Tabs")!.Items.Cast<TabItem>().Take(3), t => Assert.False(t.IsVisible));
		window.Close();
	}

	[AvaloniaFact]
	public async Task PlayInGameRunsTheInstallationsExecutableWithTheReplay()
	{
		var (window, vm) = await open(r => r.Item.Outcome == BattleOutcome.Defeat);
		// The test treats WorldOfTanks.args in the game folder as the record of the launch. It
		// waits up to 100 × 50 ms for the file to appear and expects the replay's path in it.
		var args = Path.Combine(game, "WorldOfTanks.args");

		window.FindControl<Button>("PlayInGameButton")!.Command!.Execute(null);
		for (var i = 0; i < 100 && !File.Exists(args); i++) await Task.Delay(50);

		Assert.Contains(vm.Replay!.FilePath, File.ReadAllText(args));
		// The note under the button fits in the header.
		Dispatcher.UIThread.RunJobs();
		// Layout is updated so the bounds are current. The note's bottom edge, translated into the
		// header border's coordinates, must not go past the header's height.
		window.UpdateLayout();
		var note = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == vm.PlayInGameNote);
		var header = note.GetVisualAncestors().OfType<Border>().First(b => b.Classes.Contains("panel"));
		Assert.True(note.TranslatePoint(new Point(0, note.Bounds.Height), header)!.Value.Y <= header.Bounds.Height);
		window.Close();
	}
}
