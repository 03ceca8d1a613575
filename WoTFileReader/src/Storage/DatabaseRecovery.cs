using Microsoft.Data.Sqlite;
using WoTFileReader.Localization;

namespace WoTFileReader.Storage;

/// <summary>
/// Self-healing for the SQLite store. The change log is purely additive and the mirrored
/// data is a read cache that can be rebuilt from the replays, so a
/// corrupt file is never a reason to fail startup. The damaged files are moved aside
/// into backup-&lt;timestamp&gt; and the store restarts from its freshly created schema;
/// when a usable backup exists, the data is carried back into the new file.
/// </summary>
public static class DatabaseRecovery
{
    private const int KeepBackups = 2;

    /// <summary>True when the exception chain carries a SQLite code that says the file
    /// itself is damaged (corrupt image or a file that is no database at all).</summary>
    public static bool IsCorruption(Exception ex)
    {
        if (ex is SqliteException { SqliteErrorCode: 11 or 26 })
            return true;
        return ex.InnerException is { } inner && IsCorruption(inner);
    }

    /// <summary>
    /// Moves the database together with its write-ahead files into a new backup folder
    /// next to it and, when that snapshot is healthy, copies it back so the store opens
    /// with its data. Without a usable snapshot the next open creates an empty schema;
    /// the importer then reads every replay again. Only the newest backups are kept.
    /// </summary>
    public static Result Repair(string dbPath)
    {
        // drop the pooled connections first so every handle on .db,
        // .db-wal and .db-shm is closed before the files are moved
        SqliteConnection.ClearAllPools();
        string directory = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        // The stamp has one-second resolution, so a second repair within the same second reuses
        // this folder. The overwrite below replaces its files.
        string backupDir = Path.Combine(directory, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backupDir);
        foreach (string suffix in new[] { "", "-wal", "-shm" })
        {
            string src = dbPath + suffix;
            if (File.Exists(src))
                File.Move(src, Path.Combine(backupDir, Path.GetFileName(src)), overwrite: true);
        }
        // Prune after the new folder exists so it counts among the kept ones: with backup-A,
        // backup-B and the new backup-C, only backup-A is deleted.
        pruneBackups(directory);
        string snapshot = Path.Combine(backupDir, Path.GetFileName(dbPath));
        if (File.Exists(snapshot))
        {
            // Copy rather than move, so the backup keeps the snapshot. Only the main file comes
            // back; the -wal and -shm files stay in the backup.
            File.Copy(snapshot, dbPath);
            if (IsHealthy(dbPath))
                return new(true, backupDir, Tr.L("Datenbank war beschädigt und wurde repariert (Änderungsprotokoll verworfen, Daten erhalten)."));
            // Removing the failed copy lets the next open create an empty schema.
            deleteDatabase(dbPath);
        }
        return new(false, backupDir, Tr.L("Datenbank war beschädigt und wird neu aufgebaut; die Replays werden neu eingelesen."));
    }

    public static bool IsHealthy(string dbPath)
    {
        try
        {
            // Pooling is off so that disposing closes the file handle, and deleteDatabase can then
            // remove a copy that failed the check.
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Pooling = false
            }.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Stops after the first problem; the single row reads "ok" only when none was found.
            cmd.CommandText = "PRAGMA quick_check(1)";
            return cmd.ExecuteScalar() as string == "ok";
        }
        catch (SqliteException) { return false; }
    }

    private static void deleteDatabase(string dbPath)
    {
        SqliteConnection.ClearAllPools();
        foreach (string suffix in new[] { "", "-wal", "-shm" })
            File.Delete(dbPath + suffix);
    }

    private static void pruneBackups(string directory)
    {
        // fixed-width timestamps make ordinal name order chronological
        foreach (string dir in Directory.GetDirectories(directory, "backup-*")
                     .Order(StringComparer.Ordinal)
                     .SkipLast(KeepBackups))
        {
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { /* in use; the next start prunes it */ }
        }
    }

    /// <param name="KeptData">the data survived in a restored snapshot</param>
    /// <param name="BackupDirectory">folder holding the replaced files</param>
    /// <param name="Message">self-contained warning, localized when raised</param>
    public sealed record Result(bool KeptData, string BackupDirectory, string Message);
}
