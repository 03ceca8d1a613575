/*
 * Imports four battles written from plans 0 to 3 into a database once per class through the
 * StandInHeat fixture. Each test shows a fresh heatmap tab, reloads it from those queries and
 * checks what reaches the 2D canvas and the 3D view. Expected cells and heights are derived from
 * the plans' positions: where the recorder ends a victory and where it dies in a defeat. Tests
 * that wait on background work poll through until().
 */
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.GameData;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>Four stand-in battles (two victories, two defeats) imported as the program does, with the stand-in installation.</summary>
public sealed class StandInHeat : IAsyncLifetime
{
	readonly string folder = Directory.CreateTempSubdirectory("heatmaps").FullName;
	public string Game => Path.Combine(folder, "game");
	/// <summary>
	/// Set only in InitializeAsync, so it is null until xUnit has run that.
	/// </summary>
	public ReplayQueries Queries { get; private set; } = null!;

	public async ValueTask InitializeAsync()
	{
		InstallationWriter.Write(Game);
		string replays = Path.Combine(folder, "replays"), dbPath = Path.Combine(folder, "replays.db");
		ReplayWriter.WriteBattles(replays, 4);
		using (var db = new ReplayDatabase(dbPath))
		{
			new GameDataService().Refresh(db, Game);
			await new ExtractReplayData().ImportAsync([replays], recursive: true, storeRaw: false, db);
		}
		Queries = new ReplayQueries(dbPath);
	}

	public ValueTask DisposeAsync()
	{
		// Pooled SQLite connections can keep the database file open, so the pools are cleared
		// before the folder is deleted.
		SqliteConnection.ClearAllPools();
		Directory.Delete(folder, true);
		return default;
	}
}

public sealed class HeatmapViewTests(StandInHeat heat) : IClassFixture<StandInHeat>
{
	static readonly ReplayWriter.Battle Victory = ReplayWriter.Plan(0), Defeat = ReplayWriter.Plan(1);
	/// <summary>Where the recorder stops (both battles drive the same way) and where it dies in a defeat.</summary>
	static readonly Vector3 Goal = Victory.Position(Victory.Recorder, ReplayWriter.BattleEnd),
		DeathPlace = Defeat.Position(Defeat.Recorder, Defeat.Death(Defeat.Recorder.Entity)!.Value);

	async Task<(HeatmapViewModel Vm, HeatmapCanvas Canvas, Replay3DView Map3D)> open()
	{
		var vm = new HeatmapViewModel();
		var window = new Window { Content = new HeatmapTabView { DataContext = vm } };
		window.Show();
		// The load is awaited, so the canvas is expected to hold its data once this returns.
		await vm.ReloadAsync(heat.Queries, heat.Queries.GetBattleFacts(), heat.Game);
		Assert.Equal(ReplayWriter.MapName, vm.SelectedMap?.Value);
		return (vm, window.GetVisualDescendants().OfType<HeatmapCanvas>().Single(), window.GetVisualDescendants().OfType<Replay3DView>().Single(v => v.Name == "Map3D"));
	}

	/// <summary>
	/// Grid values are stored row by row. With 5 columns, index 7 is (MinCellX + 2, MinCellZ + 1).
	/// </summary>
	static (int X, int Z) cell(HeatGrid grid, int index) => (grid.MinCellX + index % grid.Columns, grid.MinCellZ + index / grid.Columns);

	static async Task until(Func<bool> done)
	{
		// Waits up to 400 × 25 ms, about 10 s, then fails if the condition still does not hold.
		for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
		Assert.True(done());
	}

	[AvaloniaFact]
	public async Task StandInMapShowsTracksAndDeathsWhereTheRecorderWas()
	{
		var (vm, canvas, _) = await open();
		vm.LayerOptions.Single(o => o.Layer == HeatLayer.Deaths).IsOn = true;

		Assert.NotNull(canvas.Minimap);
		var tracks = canvas.Overlays!.Single(o => o.Grid.Layer == HeatLayer.Presence).Grid;
		// The hot cell is where the recorder stood longest, its goal; every heated cell lies on its way there.
		Assert.Equal(HeatTexture.CellAt(Goal.X, Goal.Z), cell(tracks, Array.IndexOf(tracks.Values, tracks.Values.Max())));
		var (from, to) = (Victory.Recorder.Start, Victory.Recorder.Goal);
		foreach (int i in Enumerable.Range(0, tracks.Values.Length).Where(i => tracks.Values[i] > 0))
		{
			// Cells are taken as 10 units square, and their centres are compared with the track.
			var centre = new Vector2(cell(tracks, i).X * 10 + 5, cell(tracks, i).Z * 10 + 5);
			// The centre is projected onto the start–goal segment, clamped to its ends, and must
			// lie within 10 units of it.
			float along = Math.Clamp(Vector2.Dot(centre - from, to - from) / (to - from).LengthSquared(), 0, 1);
			Assert.True(Vector2.Distance(centre, from + along * (to - from)) < 10, $"heat off the track at {centre}");
		}
		var deaths = canvas.Overlays!.Single(o => o.Grid.Layer == HeatLayer.Deaths).Grid;
		var dead = Enumerable.Range(0, deaths.Values.Length).Where(i => deaths.Values[i] > 0).ToList();
		Assert.Equal([HeatTexture.CellAt(DeathPlace.X, DeathPlace.Z)], dead.Select(i => cell(deaths, i)));
		// Both defeats die in the same cell, so it counts 2.
		Assert.Equal(2, deaths.Values[dead[0]]);
	}

	[AvaloniaFact]
	public async Task WinsAgainstLossesShowsTheDifferenceOfBothGroups()
	{
		var (vm, canvas, _) = await open();
		// Comparisons[1] splits the battles into two groups of two. Turning it on replaces the
		// single overlays with one comparison grid.
		vm.SelectedComparison = HeatmapViewModel.Comparisons[1];
		await until(() => canvas.Comparison is not null);

		var comparison = canvas.Comparison!;
		Assert.Empty(canvas.Overlays!);
		Assert.Equal((HeatLayer.Presence, 2, 2), (comparison.Layer, comparison.First.Included, comparison.Second.Included));
		// Victories stay at the goal until the end, defeats die there at 65 s.
		var (x, z) = HeatTexture.CellAt(Goal.X, Goal.Z);
		var (won, lost) = comparison.RatesAt(x, z, HeatDisplay.Cells);
		Assert.True(won > lost + 30);
		// The difference grid at the goal cell equals the rate of the first group minus that of
		// the second, to 3 decimals.
		Assert.Equal(won - lost, comparison.Difference(HeatDisplay.Cells)[comparison.First.Index(x, z)], 3);
	}

	[AvaloniaFact]
	public async Task TierFilterWithoutBattlesShowsNoHeat()
	{
		var (vm, canvas, _) = await open();
		// Battles are filtered by TierChoices[8]. None pass the filter, so no map can be chosen,
		// and the canvas shows neither overlays nor a map.
		vm.SelectedMinTier = StatisticsViewModel.TierChoices[8];

		Assert.Empty(vm.MapChoices);
		Assert.Empty(canvas.Overlays!);
		Assert.Null(canvas.Map);
	}

	[AvaloniaFact]
	public async Task ThreeDViewGetsTheTerrainAndHeatTextureOfItsViewModel()
	{
		var (vm, _, map3D) = await open();
		// ViewChoices[1] switches to the 3D view. Its terrain is built in the background, hence
		// the wait.
		vm.SelectedView = HeatmapViewModel.ViewChoices[1];

		await until(() => map3D.Terrain is not null);
		Assert.Same(vm.Terrain3D, map3D.Terrain);
		Assert.Equal(ReplayWriter.Height(Goal.X, Goal.Z), map3D.Terrain!.HeightAt(Goal.X, Goal.Z), 0.05f);
		Assert.Same(vm.Heat3D, map3D.Heat);
		// The heat texture is visible at the goal (alpha above 0) and clear at (150, −150).
		Assert.True(map3D.Heat!.PixelAt(Goal.X, Goal.Z)!.Value.A > 0);
		Assert.Equal(0, map3D.Heat.PixelAt(150, -150)!.Value.A);
	}
}
