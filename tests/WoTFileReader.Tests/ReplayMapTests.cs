using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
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

	/// <summary>The 2D replay of an imported stand-in battle, with the installation, as the battle window opens it.</summary>
	async Task<ReplayViewModel> open()
	{
		var dbPath = Path.Combine(folder, "replays.db");
		var replays = ReplayWriter.WriteBattles(Path.Combine(folder, "replays"), 1);
		var game = Path.Combine(folder, "game");
		InstallationWriter.Write(game);
		using (var db = new ReplayDatabase(dbPath))
			await new ExtractReplayData().ImportAsync([Path.GetDirectoryName(replays[0])!], recursive: true, storeRaw: false, db);
		var queries = new ReplayQueries(dbPath);
		return new ReplayViewModel(queries.GetReplays().Single().Path, game, queries);
	}

	/// <summary>The map bound to the view model as tab 3 binds it (without the picture: a drawing records no bitmaps), in a window.</summary>
	static ReplayMapView show(ReplayViewModel vm)
	{
		var map = new ReplayMapView { DataContext = vm };
		map.Bind(ReplayMapView.MovementProperty, new Binding(nameof(vm.Movement)));
		map.Bind(ReplayMapView.MapProperty, new Binding(nameof(vm.Map)));
		map.Bind(ReplayMapView.TimeProperty, new Binding(nameof(vm.CurrentTime)));
		map.Bind(ReplayMapView.HiddenEntitiesProperty, new Binding(nameof(vm.HiddenEntities)));
		map.Bind(ReplayMapView.TrailProperty, new Binding("SelectedTrail.Value"));
		map.Bind(ReplayMapView.SketchProperty, new Binding(nameof(vm.Sketch)));
		map.Bind(ReplayMapView.SketchToolProperty, new Binding("SelectedSketchTool.Tool"));
		new Window { Width = 500, Height = 500, Content = map }.Show();
		return map;
	}

	/// <summary>Where the map draws in a brush: its filled shapes (the symbols) and its lines (the tracks).</summary>
	static (List<Point> Symbols, int Tracks) drawn(ReplayMapView map, IBrush brush)
	{
		var picture = new DrawingGroup();
		using (var context = picture.Open())
			map.Render(context);
		var symbols = new List<Point>();
		var tracks = 0;
		void walk(Drawing drawing, Matrix transform)
		{
			if (drawing is DrawingGroup group)
				foreach (var child in group.Children)
					walk(child, (group.Transform?.Value ?? Matrix.Identity) * transform);
			else if (drawing is GeometryDrawing shape && shape.Brush == brush)
				symbols.Add(shape.Geometry!.Bounds.TransformToAABB(transform).Center);
			else if (drawing is GeometryDrawing line && line.Brush == null && line.Pen?.Brush == brush)
				tracks++;
		}
		walk(picture, Matrix.Identity);
		return (symbols, tracks);
	}

	[AvaloniaFact]
	public async Task ReplayPlaysOnTheMapWithPlayersEventsAndSketch()
	{
		var vm = await open();
		await vm.LoadAsync();
		Assert.True(vm.IsReady);
		Assert.NotNull(vm.Minimap);
		Assert.Equal([1001, 1002], vm.AlliedPlayers.Select(p => p.EntityId).Order());
		Assert.Equal([1003, 1004], vm.EnemyPlayers.Select(p => p.EntityId).Order());

		vm.SelectedTrail = ReplayViewModel.Trails[^1];
		var map = show(vm);
		vm.CurrentTime = 10;
		var before = Assert.Single(drawn(map, AppColors.MarkerOwn).Symbols);
		vm.CurrentTime = 60;
		var after = Assert.Single(drawn(map, AppColors.MarkerOwn).Symbols);
		Assert.True(Point.Distance(before, after) > 5);

		// Hiding an enemy takes its track and symbol off the map.
		Assert.Equal(2, drawn(map, AppColors.MarkerEnemy).Tracks);
		vm.EnemyPlayers[0].IsShown = false;
		Assert.Equal((1, 1), (drawn(map, AppColors.MarkerEnemy).Tracks, drawn(map, AppColors.MarkerEnemy).Symbols.Count));

		(vm.ListShots, vm.ListDamage, vm.ListKills, vm.ListSpotting, vm.ListChat, vm.OnlySelectedPlayers) = (true, false, false, false, false, false);
		Assert.NotEmpty(vm.Events);
		Assert.All(vm.Events, e => Assert.Equal(ReplayEventKind.Shot, e.Event.Kind));

		// A pen stroke across the map goes into the sketch; undo takes it back.
		vm.SelectedSketchTool = ReplayViewModel.SketchTools.Single(t => t.Tool == SketchTool.Pen);
		var window = (Window)TopLevel.GetTopLevel(map)!;
		window.MouseDown(new Point(200, 200), MouseButton.Left);
		window.MouseMove(new Point(260, 230));
		window.MouseUp(new Point(300, 240), MouseButton.Left);
		Assert.IsType<SketchStroke>(Assert.Single(vm.Sketch.Items));
		vm.UndoSketchCommand.Execute(null);
		Assert.Empty(vm.Sketch.Items);
	}

	[AvaloniaFact]
	public async Task DeletedReplayShowsTheErrorStatus()
	{
		var vm = await open();
		File.Delete(vm.FilePath);
		await vm.LoadAsync();
		Assert.False(vm.IsReady);
		Assert.StartsWith(Tr.L("Replay konnte nicht gelesen werden: {0}", ""), vm.Status);
	}
}
