using System.Numerics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class Replay3DTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("wfr-3d-").FullName;

    public void Dispose()
    {
        // The pools are cleared first so that no pooled SQLite connection keeps the database file
        // open while the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    /// <summary>The replay view model of an imported stand-in battle, built as the battle window's is, with its 3D load
    /// run to its end.</summary>
    async Task<ReplayViewModel> opened3D(string? game)
    {
        var replays = Path.Combine(folder, "replays");
        var file = ReplayWriter.WriteBattles(replays, 1)[0];
        var dbPath = Path.Combine(folder, "replays.db");
        using (var db = new ReplayDatabase(dbPath))
            await new ExtractReplayData().ImportAsync([replays], recursive: true, storeRaw: false, db, ct: TestContext.Current.CancellationToken);
        var replay = new ReplayViewModel(file, game, new ReplayQueries(dbPath), GraphicsProfile.For(GraphicsQuality.Low));
        await replay.LoadAsync();
        replay.Is3D = true;
        // Polls at most 2400 × 50 ms, about two minutes, while the 3D status is empty or still
        // starts with the loading text. Queued UI-thread jobs run on each pass so the load's
        // continuations can finish.
        for (int i = 0; i < 2400 && (replay.Status3D.Length == 0 || replay.Status3D.StartsWith(Tr.L("Lade"))); i++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
        // One more run picks up jobs queued after the last check.
        Dispatcher.UIThread.RunJobs();
        return replay;
    }

    [AvaloniaFact]
    public async Task TheThreeDLoadGivesTerrainAndTankModels()
    {
        var game = Path.Combine(folder, "game");
        InstallationWriter.Write(game);

        using var replay = await opened3D(game);

        Assert.Null(replay.GpuProblem);
        Assert.NotNull(replay.Terrain);
        Assert.Equal(ReplayWriter.Height(50, -30), replay.Terrain.HeightAt(50, -30), 0.05f);
        Assert.All(replay.Movement!.Vehicles, v => Assert.NotEmpty(replay.Tanks3D[v.VehicleTag].Visual.Meshes));
        Assert.StartsWith(Tr.L("Ziehen: drehen"), replay.Status3D);
    }

    [AvaloniaFact]
    public async Task AfterTheFirstKillTheViewsHudKillFeedAndLabelsMatchTheBattle()
    {
        var game = Path.Combine(folder, "game");
        InstallationWriter.Write(game);
        using var replay = await opened3D(game);
        var window = new Window { Width = 1000, Height = 700, Content = new Replay3DTab { DataContext = replay } };
        window.Show();
        var view = window.GetLogicalDescendants().OfType<Replay3DView>().Single();
        var plan = ReplayWriter.Plan(0);
        // 61 s is just after the first death at 60.3 s and before the second death at 100.3 s.
        replay.CurrentTime = 61;
        Dispatcher.UIThread.RunJobs();

        // What a frame computes for the overlay, from high above the map's centre (OpenGL can't draw here).
        var above = Matrix4x4.CreateLookAt(new(0, 600, -1), Vector3.Zero, Vector3.UnitY) * Matrix4x4.CreatePerspectiveFieldOfView(1, 1000 / 700f, 1, 2000);
        void frame(string part, params object[] arguments) =>
            typeof(Replay3DView).GetMethod(part, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [replay.Movement!, .. arguments]);
        typeof(Replay3DView).GetField("combat", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(view, new CombatTimeline(replay.Movement!, replay.Terrain!.HeightAt));
        frame("updateLabels", above, 61f, 1);
        frame("updateHud", 61f, 1);
        frame("updateFeed", 61f, 1, false);

        // At 61 s there are three shots, the damage planned from 1001 to 1003, and one kill.
        Assert.Equal((3, plan.Dealt(1001, 1003), 1), (view.Hud!.Totals.Shots, view.Hud.Totals.Damage, view.Hud.Totals.Kills));
        var kill = Assert.Single(view.KillFeed);
        Assert.Equal(Tr.L("zerstört"), kill.Verb);
        Assert.Contains("Heavy", kill.Killer);
        Assert.Contains("Medium", kill.Victim);
        // Enemy_One (1003) is destroyed and unnamed.
        Assert.Equal(["Ally_One", "Enemy_Two", "Stand_In"], view.Labels.Select(l => l.Name.Split(' ')[0]).Order());
        Assert.Equal(ReplayWriter.Heavy.MaxHealth, view.Labels.Single(l => l.Name.StartsWith("Enemy_Two")).Health);
        // Each label's X must lie within the 1000-pixel-wide view.
        Assert.All(view.Labels, l => Assert.InRange(l.At.X, 0, 1000));
        // The overlay lays all of it out without a fault.
        window.GetLogicalDescendants().OfType<Replay3DHost>().Single().InvalidateVisual();
        window.CaptureRenderedFrame();
        window.Close();
    }

    [AvaloniaFact]
    public async Task WithoutAGameFolderThe3DStatusSaysWhyAndThe2DReplayWorks()
    {
        using var replay = await opened3D(null);

        // The missing installation is named in the status, while the 2D part is still ready, with
        // a map and no terrain.
        Assert.Equal(Tr.L("Für die 3D-Ansicht wird die WoT-Installation gebraucht."), replay.Status3DText);
        Assert.True(replay.IsReady);
        Assert.NotNull(replay.Map);
        Assert.Null(replay.Terrain);
    }
}
