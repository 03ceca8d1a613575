using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.ReplayData;
using WoTFileReader.Statistics;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class StatisticsViewTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("wfr-stats-").FullName;

	public void Dispose()
	{
		// Pooled SQLite connections can keep the database file open, so the pools are cleared
		// before the folder is deleted.
		SqliteConnection.ClearAllPools();
		Directory.Delete(folder, true);
	}

	[AvaloniaFact]
	public async Task ChartFiltersComparesListsBattlesAndExports()
	{
		var dbPath = Path.Combine(folder, "replays.db");
		var replays = Path.Combine(folder, "replays");
		ReplayWriter.WriteBattles(replays, 3);
		using (var db = new ReplayDatabase(dbPath))
			await new ExtractReplayData().ImportAsync([replays], recursive: true, storeRaw: false, db);
		long? opened = null;
		// OpenBattle only records the id, so the double click below can be checked without opening
		// a window.
		var vm = new StatisticsViewModel([], _ => { }) { OpenBattle = id => opened = id };
		await vm.ReloadAsync(new ReplayQueries(dbPath));
		var window = new Window { Width = 1400, Height = 900, Content = new StatisticsView { DataContext = vm } };
		window.Show();

		// The default chart: battles per vehicle, one bar each.
		vm.NewChartCommand.Execute(null);
		// The expected bars are computed from the facts: a battle count per vehicle, largest
		// first. The chart points must match this list in label, value and order, and the three
		// battles here cover two vehicles.
		var perVehicle = vm.Facts.GroupBy(f => f.VehicleName).Select(g => (g.Key, (double)g.Count())).OrderByDescending(g => g.Item2).ToList();
		Assert.Equal(2, perVehicle.Count);
		Assert.Equal(perVehicle, chart(window).Points!.Select(p => (p.Label, p.Value)));

		// A click on the first bar lists that vehicle's battles; a double click opens one.
		click(window, chart(window));
		Assert.True(vm.IsShowingBattles);
		var list = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "BattleList");
		Assert.Equal(vm.Facts.Where(f => f.VehicleName == perVehicle[0].Key).Select(f => f.ReplayId).Order(),
			list.Items.Cast<StatBattleRow>().Select(r => r.ReplayId).Order());
		// Selecting the first row beforehand makes SelectedItem the row the double click lands on,
		// so the opened id can be compared with it.
		list.SelectedIndex = 0;
		doubleClick(window, list.ContainerFromIndex(0)!);
		Assert.Equal(((StatBattleRow)list.SelectedItem!).ReplayId, opened);

		// A filter chip for one vehicle narrows the chart to it.
		choose(vm, false, perVehicle[1].Key);
		Assert.Equal(perVehicle[1].Key, Assert.Single(chart(window).Points!).Label);
		// The applied filter must also show up as a chip button whose text contains the vehicle
		// name.
		Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => b.Content is string s && s.Contains(perVehicle[1].Key));

		// A comparison B on the other vehicle: both series in one chart.
		vm.AddComparisonCommand.Execute(null);
		choose(vm, true, perVehicle[0].Key);
		var pane = (ChartPane)chart(window).DataContext!;
		Assert.Equal(2, pane.Series.Count);
		Assert.Equal(2, pane.Legend.Count);

		// Export: the pane's picture as PNG, as the save button writes it.
		var save = window.GetVisualDescendants().OfType<Button>().Where(b => b.FindAncestorOfType<StackPanel>() is { } s && s.Classes.Contains("chartExport")).Last();
		using var image = ChartImage.Render(save);
		var png = Path.Combine(folder, "chart.png");
		using (var stream = File.Create(png))
			image.Save(stream, new PngBitmapEncoderOptions());
		// A PNG file starts with the byte 0x89 followed by the letters PNG.
		Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
		window.Close();
	}

	static StatChart chart(Window window)
	{
		// Pending dispatcher jobs run first so the chart reflects the latest view model changes;
		// Single fails if there is not exactly one chart.
		Dispatcher.UIThread.RunJobs();
		return window.GetVisualDescendants().OfType<StatChart>().Single();
	}

	// Opens the vehicle filter of selection A or B, checks only the given vehicle and applies it.
	static void choose(StatisticsViewModel vm, bool compare, string vehicle)
	{
		var kind = StatisticsViewModel.FilterKinds.Single(k => k.Value == FilterKind.Vehicle);
		if (compare) vm.AddCompareFilterKind = kind; else vm.AddFilterKind = kind;
		// Every other vehicle option is unchecked, so the filter holds exactly the given vehicle.
		foreach (var option in vm.Editor!.Options)
			option.IsChecked = option.Value == vehicle;
		vm.Editor.ApplyCommand.Execute(null);
	}

	// Clicks the first bar: rows start below the axis numbers, so the click goes down the chart until one hits.
	static void click(Window window, StatChart chart)
	{
		// Rendering a frame forces layout, so Bounds and TranslatePoint give real positions before
		// the clicks.
		window.CaptureRenderedFrame();
		var vm = (StatisticsViewModel)((Control)window.Content!).DataContext!;
		// The clicks go down the horizontal middle of the chart from y 4 in steps of 8 and stop as
		// soon as the battle list opens. If no click hits a bar, the loop ends at the chart's
		// bottom and the later assertion fails.
		for (double y = 4; y < chart.Bounds.Height && !vm.IsShowingBattles; y += 8)
		{
			var at = chart.TranslatePoint(new Point(chart.Bounds.Width / 2, y), window)!.Value;
			window.MouseDown(at, MouseButton.Left);
			window.MouseUp(at, MouseButton.Left);
		}
		Dispatcher.UIThread.RunJobs();
	}

	static void doubleClick(Window window, Control item)
	{
		Dispatcher.UIThread.RunJobs();
		// The point is 10 pixels in from the row's left edge and halfway down, so it lies on the
		// row itself.
		var at = item.TranslatePoint(new Point(10, item.Bounds.Height / 2), window)!.Value;
		// Two presses in a row at the same point, with no delay between them, form the double
		// click.
		for (int i = 0; i < 2; i++)
		{
			window.MouseDown(at, MouseButton.Left);
			window.MouseUp(at, MouseButton.Left);
		}
	}

	[AvaloniaFact]
	public async Task SavedChartIsInSettingsAndBackAfterRestart()
	{
		// A random eight-character suffix keeps the check from matching a chart left in the
		// settings file by an earlier run.
		var name = "Test " + Guid.NewGuid().ToString("N")[..8];
		using (var first = new MainWindowViewModel())
		{
			await first.InitializeAsync();
			first.Statistics.ChartName = name;
			first.Statistics.SaveChartCommand.Execute(null);
		}
		// The first instance is disposed before the settings file is read and the second instance
		// is built.
		Assert.Contains(name, File.ReadAllText(AppPaths.SettingsPath));

		using var restarted = new MainWindowViewModel();
		await restarted.InitializeAsync();
		// The chart must come back as a user chart, not as a preset.
		Assert.Contains(restarted.Statistics.Charts, c => c.Name == name && !c.IsPreset);
	}
}
