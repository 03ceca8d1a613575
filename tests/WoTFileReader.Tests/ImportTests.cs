/*
 * Checks the import of replay files into the SQLite store. Each battle is stored once, and a
 * second import processes nothing. A new file in a watched folder is reported and then imported. A
 * corrupt database file is moved to a backup and replaced. Each test works in its own temp folder,
 * which Dispose deletes after clearing the SQLite pools so that no pooled connection still holds
 * the database file open.
 */
using System.Runtime.CompilerServices;
using GameStandIn;
using Microsoft.Data.Sqlite;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;
using WoTFileReader.Watching;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("wfr-import-").FullName;
    readonly CancellationToken ct = TestContext.Current.CancellationToken;

    /// <summary>Logs and data of the library go to a temp folder, never to the user's.</summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        // Runs once, before any test code of the assembly. A non-empty value the test run already
        // set is kept; a null or empty one gets a new temp folder.
        if (Environment.GetEnvironmentVariable("WOTFILEREADER_DATA") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("WOTFILEREADER_DATA", Directory.CreateTempSubdirectory("wfr-data-").FullName);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ImportStoresEachBattleOnceAndASecondImportAddsNothing()
    {
        var replays = Path.Combine(folder, "replays");
        ReplayWriter.WriteBattles(replays, 2);
        // Together with the text file named like a replay, this gives the import one incomplete
        // file and one failing file beside the finished ones.
        var unfinished = ReplayWriter.WriteBattle(Path.Combine(replays, "unfinished.wotreplay"), 2, finished: false);
        var corrupt = Path.Combine(replays, "corrupt.wotreplay");
        File.WriteAllText(corrupt, "no replay");
        var dbPath = Path.Combine(folder, "replays.db");
        using var db = new ReplayDatabase(dbPath);
        var importer = new ExtractReplayData();

        var first = await importer.ImportAsync([replays], recursive: true, storeRaw: false, db, ct: ct);
        // The same folders and database again: already stored files count as nothing processed,
        // including the failed one and the unfinished one.
        var second = await importer.ImportAsync([replays], recursive: true, storeRaw: false, db, ct: ct);

        Assert.Contains(first.Errors, e => e.StartsWith(corrupt));
        Assert.Equal(0, second.Processed);
        var rows = new ReplayQueries(dbPath).GetReplays();
        Assert.Equal("error", rows.Single(r => r.Path == corrupt).Status);
        Assert.Equal("incomplete", rows.Single(r => r.Path == unfinished).Status);
        var done = rows.Where(r => r.Status == "ok").ToList();
        Assert.True(done.Count >= 2);
        // The count of distinct arena ids must equal the row count, so no battle has two ok rows.
        Assert.Equal(done.Count, done.Select(r => r.ArenaUniqueId).Distinct().Count());
        Assert.All(done, r =>
        {
            Assert.False(string.IsNullOrEmpty(r.MapName));
            Assert.Contains(":", r.Vehicle?.Tag);
            Assert.NotEqual(BattleOutcome.Unknown, r.Outcome);
            Assert.True(r.Damage > 0);
        });
        var heat = new ReplayQueries(dbPath).GetHeatReplays().Select(h => h.ReplayId).ToHashSet();
        // The unfinished replay is marked incomplete, but it must still have heat data, like every
        // finished one.
        Assert.All(done.Append(rows.Single(r => r.Path == unfinished)), r => Assert.Contains(r.Id, heat));
    }

    [Fact]
    public async Task WatcherReportsANewReplayForImport()
    {
        var replays = Directory.CreateDirectory(Path.Combine(folder, "watched")).FullName;
        using var watcher = new ReplayFolderWatcher(TimeSpan.FromMilliseconds(300));
        var reported = new TaskCompletionSource<IReadOnlyList<FileInfo>>();
        // TrySetResult ignores later reports, so only the first list of files is used.
        watcher.FilesChanged += files => reported.TrySetResult(files);
        watcher.Watch([replays]);
        ReplayWriter.WriteBattles(replays, 1);

        // Bounded at 20 s so that a watcher that never reports makes the test fail instead of
        // hanging.
        var files = await reported.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
        using var db = new ReplayDatabase(Path.Combine(folder, "replays.db"));
        var summary = await new ExtractReplayData().ImportFilesAsync(files, storeRaw: false, db, ct: ct);

        Assert.True(summary.Ok >= 1);
    }

    [Fact]
    public void CorruptDatabaseIsMovedToABackupAndReplaced()
    {
        var dbPath = Path.Combine(folder, "replays.db");
        File.WriteAllText(dbPath, "no database");

        // The start-up path: open, and on corruption repair and open again.
        var error = Assert.ThrowsAny<Exception>(() => new ReplayDatabase(dbPath).Dispose());
        Assert.True(DatabaseRecovery.IsCorruption(error));
        var repaired = DatabaseRecovery.Repair(dbPath);
        new ReplayDatabase(dbPath).Dispose();

        Assert.False(repaired.KeptData);
        // The backup folder keeps the broken file's bytes under the file's own name, and KeptData
        // reports false here.
        Assert.Equal("no database", File.ReadAllText(Path.Combine(repaired.BackupDirectory, "replays.db")));
        Assert.True(DatabaseRecovery.IsHealthy(dbPath));
    }
}
