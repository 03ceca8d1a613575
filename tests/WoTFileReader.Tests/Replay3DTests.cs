using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.App.ViewModels;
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
        for (int i = 0; i < 600 && (replay.Status3D.Length == 0 || replay.Status3D.StartsWith(Tr.L("Lade"))); i++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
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
}
