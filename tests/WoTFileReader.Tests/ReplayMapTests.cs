using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class ReplayMapTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("wfr-replaymap-").FullName;

	public void Dispose()
	{
		SqliteConnection.ClearAllPools();
		Directory.Delete(folder, true);
	}

	/// <summary>Tab 3 of the battle window over an imported stand-in battle with the installation, as the main window
	/// opens it: the replay loads beside the window.</summary>
	async Task<(BattleWindow Window, ReplayViewModel Vm, ReplayMapView Map)> open(bool deleted = false)
	{
		var dbPath = Path.Combine(folder, "replays.db");
		var replays = Path.Combine(folder, "replays");
		var game = Path.Combine(folder, "game");
		ReplayWriter.WriteBattles(replays, 1);
		InstallationWriter.Write(game);
		using (var db = new ReplayDatabase(dbPath))
			await new ExtractReplayData().ImportAsync([replays], recursive: true, storeRaw: false, db);
		var queries = new ReplayQueries(dbPath);
		var details = new BattleDetailsViewModel { Replay = new ReplayViewModel(queries.GetReplays().Single().Path!, game, queries) };
		// Deleting the file after the view model is built but before LoadAsync makes the load fail
		// on the missing file.
		if (deleted) File.Delete(details.Replay.FilePath);
		var window = new BattleWindow { DataContext = details };
		window.Show();
		details.SelectedTab = 3;
		await details.Replay.LoadAsync();
		// Runs queued UI work so that the window reflects the loaded replay before the checks.
		Dispatcher.UIThread.RunJobs();
		return (window, details.Replay, window.FindControl<ReplayMapView>("ReplayMap")!);
	}

	/// <summary>
	/// Only effectively visible texts count, so a text whose parent is hidden is not found.
	/// </summary>
	static List<string> texts(Window window) => window.GetVisualDescendants().OfType<TextBlock>()
		.Where(t => t.IsEffectivelyVisible && t.Text != null).Select(t => t.Text!).ToList();

	/// <summary>Where the map draws in a brush: its filled shapes (the symbols) and its lines (the tracks, with the directions off).</summary>
	static (List<Point> Symbols, int Tracks) drawn(ReplayMapView map, IBrush brush)
	{
		// A drawing records no bitmaps, so the map picture is left out.
		map.Minimap = null;
		var picture = new DrawingGroup();
		using (var context = picture.Open())
			map.Render(context);
		var symbols = new List<Point>();
		var tracks = 0;
		// Walks the drawing tree, multiplying each group's transform before its parent's so that
		// bounds end up in the map's coordinates. A shape filled with the brush counts as a
		// symbol; an unfilled shape whose pen uses the brush counts as a track.
		void walk(Drawing drawing, Matrix transform)
		{
			if (drawing is DrawingGroup group)
				foreach (var child in group.Children)
					walk(child, (group.Transform?.Value ?? Matrix.Identity) * transform);
			else if (drawing is GeometryDrawing shape && shape.Brush == brush)
				symbols.Add(shape.Geometry!.Bounds.TransformToAABB(transform).Center);
			else if (drawing is GeometryDrawing { Brush: null } line && line.Pen?.Brush == brush)
				tracks++;
		}
		walk(picture, Matrix.Identity);
		return (symbols, tracks);
	}

	[AvaloniaFact]
	public async Task ReplayPlaysOnTheMapWithPlayersEventsAndSketch()
	{
		var (window, vm, map) = await open();
		Assert.True(vm.IsReady);
		Assert.DoesNotContain(vm.Status, texts(window));
		Assert.NotNull(map.Minimap);
		Assert.Equal([1001, 1002], vm.AlliedPlayers.Select(p => p.EntityId).Order());
		Assert.Equal([1003, 1004], vm.EnemyPlayers.Select(p => p.EntityId).Order());

		(vm.SelectedTrail, vm.ShowDirections) = (ReplayViewModel.Trails[^1], false);
		vm.CurrentTime = 10;
		var before = Assert.Single(drawn(map, AppColors.MarkerOwn).Symbols);
		vm.CurrentTime = 60;
		var after = Assert.Single(drawn(map, AppColors.MarkerOwn).Symbols);
		// The two positions are more than 5 units apart, so the own symbol moved between 10 s and
		// 60 s.
		Assert.True(Point.Distance(before, after) > 5);

		// Hiding an enemy takes its track and symbol off the map.
		Assert.Equal(2, drawn(map, AppColors.MarkerEnemy).Tracks);
		vm.EnemyPlayers[0].IsShown = false;
		// One of the two enemy tracks is left, and one enemy symbol, because the other enemy is
		// still shown at 60 s.
		Assert.Equal((1, 1), (drawn(map, AppColors.MarkerEnemy).Tracks, drawn(map, AppColors.MarkerEnemy).Symbols.Count));

		(vm.ListShots, vm.ListDamage, vm.ListKills, vm.ListSpotting, vm.ListChat, vm.OnlySelectedPlayers) = (true, false, false, false, false, false);
		// With only shots listed and all players included, the list must hold shot events only.
		var events = window.FindControl<ListBox>("EventList")!.Items.Cast<ReplayEventItem>().ToList();
		Assert.NotEmpty(events);
		Assert.All(events, e => Assert.Equal(ReplayEventKind.Shot, e.Event.Kind));

		// A pen stroke across the map goes into the sketch; undo takes it back.
		vm.SelectedSketchTool = ReplayViewModel.SketchTools.Single(t => t.Tool == SketchTool.Pen);
		// The map's centre in window coordinates, where the simulated pointer events go.
		var middle = map.TranslatePoint(new Point(map.Bounds.Width / 2, map.Bounds.Height / 2), window)!.Value;
		window.MouseDown(middle, MouseButton.Left);
		window.MouseMove(middle + new Point(40, 20));
		window.MouseUp(middle + new Point(80, 30), MouseButton.Left);
		Assert.IsType<SketchStroke>(Assert.Single(vm.Sketch.Items));
		vm.UndoSketchCommand.Execute(null);
		Assert.Empty(vm.Sketch.Items);
		window.Close();
	}

	[AvaloniaFact]
	public async Task DeletedReplayShowsTheErrorStatus()
	{
		var (window, vm, _) = await open(deleted: true);
		Assert.False(vm.IsReady);
		// Tr.L with an empty argument gives the message's fixed text before the error detail, so
		// the status must start with it.
		Assert.StartsWith(Tr.L("Replay konnte nicht gelesen werden: {0}", ""), vm.Status);
		Assert.Contains(vm.Status, texts(window));
		window.Close();
	}
}
