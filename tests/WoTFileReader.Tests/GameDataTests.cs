/*
 * Runs the game data jobs on an installation written into a temporary folder, as the program
 * chains them. It covers locating the installation, refreshing the definitions once, writing the
 * picture assets and recording the ones it cannot find, reading missions and filtering equipment.
 * Each test gets a fresh folder from the constructor, and Dispose deletes it. The database is read
 * back with plain SQL through rows().
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>Game data jobs on the stand-in installation, as the program joins the library classes.</summary>
public sealed class GameDataTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("gamedata").FullName;
    readonly string game;

    public GameDataTests()
    {
        game = Path.Combine(folder, "game");
        GameStandIn.InstallationWriter.Write(game);
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void LocatorFindsTheInstallationFromItsReplayFolderAndFromAFolderInside()
    {
        string empty = Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName;
        // Find accepts the installation through its replay folder. Resolve finds it both from a
        // folder inside it and from the folder that holds it.
        Assert.Equal(game, GameInstallLocator.Find(null, [Path.Combine(game, "replays")], []));
        Assert.Equal(game, GameInstallLocator.Resolve(Path.Combine(game, "res", "text")));
        Assert.Equal(game, GameInstallLocator.Resolve(folder));
        // A folder with no installation in or around it gives null for both Find and Resolve.
        Assert.Null(GameInstallLocator.Find(empty, [empty], []));
        Assert.Null(GameInstallLocator.Resolve(empty));
    }

    [Fact]
    public void RefreshStoresTheGameDataOnceAndThenFindsItCurrent()
    {
        using var db = new ReplayDatabase(Path.Combine(folder, "replays.db"));
        var service = new GameDataService(Path.Combine(folder, "icons"), new AssetPaths(Path.Combine(folder, "assets")));

        // The first refresh reports that it stored data. Each row is flattened into one string and
        // sorted ordinally, so the expected list does not depend on the SQL's row order.
        Assert.True(service.Refresh(db, game).Refreshed);
        Assert.Equal(
            ["achievement_def -4 Mastery Badge: Ace Tanker", "achievement_def 1 Top Gun", "achievement_def 2 Invader",
             "battle_type_def 1 Standard Battle", "bonus_type_def 1 Random Battle", "bonus_type_def 2 Training",
             "mission_def 1 regular_1_1_1 Stand-in Mission 1 1 heavyTank",
             "vehicle_def germany:G99_StandIn_Heavy 7 heavyTank Stand-in Heavy SI Heavy 25361",
             "vehicle_def ussr:R99_StandIn_Medium 6 mediumTank Stand-in Medium SI Medium 25345"],
            rows(Path.Combine(folder, "replays.db"), """
                SELECT 'achievement_def ' || id || ' ' || title FROM achievement_def WHERE id IN (1, 2, -4)
                UNION ALL SELECT 'battle_type_def ' || gui_type || ' ' || title FROM battle_type_def
                UNION ALL SELECT 'bonus_type_def ' || bonus_type || ' ' || title FROM bonus_type_def WHERE bonus_type IN (1, 2)
                UNION ALL SELECT 'vehicle_def ' || tag || ' ' || tier || ' ' || vehicle_class || ' ' || name || ' ' || short_name || ' ' || type_comp_descr FROM vehicle_def
                UNION ALL SELECT 'mission_def ' || id || ' ' || key || ' ' || name || ' ' || campaign || ' ' || operation || ' ' || category FROM mission_def
                """).Order(StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(folder, "icons", "warrior.png")));

        // The second refresh finds the data current: nothing is rewritten, but the data counts as
        // available.
        var second = service.Refresh(db, game);
        Assert.False(second.Refreshed);
        Assert.True(second.Available);
    }

    [Fact]
    public void EnsureAssetsWritesTheImportedBattlesPicturesAndRemembersTheMissingOnes()
    {
        using var db = new ReplayDatabase(Path.Combine(folder, "replays.db"));
        var paths = new AssetPaths(Path.Combine(folder, "assets"));
        var service = new GameDataService(Path.Combine(folder, "icons"), paths);
        // One battle uses a known vehicle and one an unknown vehicle, so the assets come out
        // partly written and partly missing.
        db.WriteBatch([battle("a", "germany:G99_StandIn_Heavy"), battle("b", "usa:A99_Unknown")]);

        Assert.True(service.EnsureAssets(db, game) > 0);
        Assert.True(File.Exists(paths.VehicleLarge("germany:G99_StandIn_Heavy")));
        Assert.True(File.Exists(paths.VehicleSmall("germany:G99_StandIn_Heavy")));
        Assert.True(File.Exists(paths.MapSmall(GameStandIn.InstallationWriter.Map)));
        Assert.True(File.Exists(paths.MapLarge(GameStandIn.InstallationWriter.Map)));
        Assert.True(File.Exists(paths.Efficiency("damage")));
        // The stored list starts with the installation's version key. Each missing entry then
        // reads "local path|package path", and only the unknown vehicle appears, checked
        // case-insensitively for the known one.
        var missing = db.GetMeta(GameDataService.MissingAssetsKey)!.Split('\n');
        Assert.Equal(GameDataReader.GetVersionKey(game), missing[0]);
        Assert.Contains(paths.VehicleLarge("usa:A99_Unknown") + "|gui/maps/icons/vehicle/x380x304/a99_unknown.png", missing);
        Assert.DoesNotContain(missing, m => m.Contains("G99_StandIn_Heavy", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void MissionReaderFillsTheDescriptionWithTheMainGoal()
    {
        using var scripts = ZipFile.OpenRead(Path.Combine(game, "res", "packages", "scripts.pkg"));
        var details = MoCatalog.LoadFile(Path.Combine(game, "res", "text", "lc_messages", "personal_missions_details.mo"));

        // The identity translation keeps the mission name as its raw key. The description comes
        // from the details catalog and formats 1500 with N0 in the current culture, as the
        // assertion does.
        var mission = Assert.Single(MissionReader.Read(scripts, text => text, details));

        Assert.Equal(new MissionDefinition(1, "regular_1_1_1", "#potapov_quests:regular_1_1_1", 1, 1, "heavyTank",
            $"Deal at least {1500:N0} damage.", null, false), mission);
    }

    [Fact]
    public void EquipmentFollowsTheIncludeAndExcludeFiltersByLevelAndTags()
    {
        using var loader = new VehicleArmorLoader(game);

        var heavy = loader.GetEquipment("germany:G99_StandIn_Heavy");
        var medium = loader.GetEquipment("ussr:R99_StandIn_Medium");

        Assert.Equal(["improvedRammer", "improvedVentilation", "stereoscope"], heavy.Items.Select(i => i.Key));
        // The heavy tank gets three items while the medium tank keeps only the rammer, following
        // the level and tag filters.
        Assert.Equal(["improvedRammer"], medium.Items.Select(i => i.Key));
        // Without rows of its own the medium tank takes the heavy tank's loadouts it can fit.
        Assert.Equal("germany:G99_StandIn_Heavy", medium.FallbackFrom);
        Assert.Equal(["improvedRammer"], Assert.Single(medium.Popular).Installed);
    }

    /// <summary>
    /// A minimal parsed replay: only the path, player, map and one vehicle entry for player 1001 on
    /// team 1.
    /// </summary>
    static ParsedReplay battle(string name, string vehicle) => new()
    {
        Path = name + ".wotreplay",
        Overview = new ReplayOverview
        {
            PlayerName = "Stand_In",
            MapName = GameStandIn.InstallationWriter.Map,
            Vehicles = new() { ["1001"] = new VehicleData { name = "Stand_In", vehicleType = vehicle, team = 1 } },
        },
    };

    static List<string> rows(string database, string sql)
    {
        // With pooling off, disposing the connection closes the database file, so Dispose can
        // delete the folder.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }
}
