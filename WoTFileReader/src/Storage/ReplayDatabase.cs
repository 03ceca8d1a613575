/*
 * Stores parsed replay results in one SQLite file and reads back the lists the rest of the program
 * needs. The constructor opens the file, drops every table when the stored user_version differs
 * from SchemaVersion, and then creates the schema. All later methods share that one open
 * connection. WriteBatch turns each ParsedReplay into a replay_file row, a replay_heat row tied to
 * that row's id, and battle, player, vehicle and achievement rows keyed by arena. RemoveFiles
 * undoes this per path and deletes a battle's rows only once no replay of that arena is left,
 * while ReplaceGameData and the meta methods maintain the definition tables and key/value
 * settings.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;

namespace WoTFileReader.Storage;

/// <summary>
/// SQLite-Datenbank mit den Kampfergebnissen aller eingelesenen Replays.
/// Datentypen wie in den .dat-Dateien: Spieler-IDs (account_dbid)
/// ganzzahlig, Schäden, Wege, Erfahrung, Credits als INTEGER; Zeitstempel
/// als TEXT im SQLite-Format 'YYYY-MM-DD HH:MM:SS' (ISO 8601).
/// </summary>
public sealed class ReplayDatabase : IDisposable
{
    /// <summary>
    /// Twelve tables in four groups. replay_file holds one row per file, matched by path without
    /// regard to ASCII case. battle, battle_player, battle_vehicle and battle_achievement are keyed
    /// by arena_unique_id, so several replays of the same battle share one set of rows. replay_heat
    /// hangs off replay_file.id, and the *_def tables and meta hold game data and settings. No
    /// foreign keys are declared, so RemoveFiles deletes dependent rows itself. Every statement
    /// uses IF NOT EXISTS, so running it on a current database changes nothing.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS replay_file (
            id               INTEGER PRIMARY KEY,
            path             TEXT NOT NULL UNIQUE COLLATE NOCASE,
            size             INTEGER NOT NULL,
            mtime            INTEGER NOT NULL,
            status           TEXT NOT NULL,
            error            TEXT,
            arena_unique_id  INTEGER,
            recorder_name    TEXT,
            recorder_id      INTEGER,
            recorder_vehicle TEXT,
            recorder_team    INTEGER,
            recorder_mastery INTEGER,
            credits_net      INTEGER,
            xp               INTEGER,
            recorder_stats   TEXT,
            map_name         TEXT,
            map_display_name TEXT,
            battle_type      INTEGER,
            date_time        TEXT,
            client_version   TEXT,
            server_name      TEXT,
            has_mods         INTEGER,
            imported_at      TEXT NOT NULL,
            raw_json         TEXT
        );

        CREATE TABLE IF NOT EXISTS battle (
            arena_unique_id  INTEGER PRIMARY KEY,
            map_name         TEXT,
            map_display_name TEXT,
            battle_type      INTEGER,
            bonus_type       INTEGER,
            date_time        TEXT,
            duration         INTEGER,
            winner_team      INTEGER,
            finish_reason    INTEGER,
            gui_type         INTEGER
        );

        CREATE TABLE IF NOT EXISTS battle_player (
            arena_unique_id       INTEGER NOT NULL,
            vehicle_id            INTEGER NOT NULL,
            account_dbid          INTEGER NOT NULL,
            name                  TEXT,
            fake_name             TEXT,
            clan                  TEXT,
            team                  INTEGER,
            vehicle_type          TEXT,
            type_comp_descr       INTEGER,
            max_health            INTEGER,
            damage_dealt          INTEGER,
            damage_assisted_radio INTEGER,
            damage_assisted_track INTEGER,
            damage_assisted_stun  INTEGER,
            damage_blocked        INTEGER,
            damage_received       INTEGER,
            kills                 INTEGER,
            spotted               INTEGER,
            shots                 INTEGER,
            direct_hits           INTEGER,
            piercings             INTEGER,
            xp                    INTEGER,
            credits               INTEGER,
            capture_points        INTEGER,
            dropped_capture_points INTEGER,
            mileage               INTEGER,
            life_time             INTEGER,
            survived              INTEGER,
            death_count           INTEGER,
            PRIMARY KEY (arena_unique_id, vehicle_id)
        );

        -- Nur für Spieler mit mehreren Panzern (Frontline); battle_player enthält dann die Summen
        CREATE TABLE IF NOT EXISTS battle_vehicle (
            arena_unique_id       INTEGER NOT NULL,
            vehicle_id            INTEGER NOT NULL,
            type_comp_descr       INTEGER NOT NULL,
            tank_index            INTEGER,
            damage_dealt          INTEGER,
            damage_assisted_radio INTEGER,
            damage_assisted_track INTEGER,
            damage_assisted_stun  INTEGER,
            damage_blocked        INTEGER,
            damage_received       INTEGER,
            kills                 INTEGER,
            spotted               INTEGER,
            shots                 INTEGER,
            direct_hits           INTEGER,
            piercings             INTEGER,
            xp                    INTEGER,
            credits               INTEGER,
            capture_points        INTEGER,
            dropped_capture_points INTEGER,
            mileage               INTEGER,
            life_time             INTEGER,
            death_count           INTEGER,
            survived              INTEGER,
            PRIMARY KEY (arena_unique_id, vehicle_id, type_comp_descr)
        );

        CREATE TABLE IF NOT EXISTS battle_achievement (
            arena_unique_id INTEGER NOT NULL,
            vehicle_id      INTEGER NOT NULL,
            achievement_id  INTEGER NOT NULL,
            PRIMARY KEY (arena_unique_id, vehicle_id, achievement_id)
        );

        -- Verdichtete Positionen des Aufnehmenden für die Heatmaps, siehe ReplayHeat
        CREATE TABLE IF NOT EXISTS replay_heat (
            replay_id   INTEGER PRIMARY KEY,
            gameplay_id TEXT,
            presence    BLOB NOT NULL,
            deaths      BLOB NOT NULL,
            shots       BLOB NOT NULL,
            damage_taken BLOB NOT NULL,
            damage_dealt BLOB NOT NULL,
            hits_dealt  BLOB,
            hits_taken  BLOB
        );

        -- Aus der WoT-Installation gelesen, siehe GameDataReader
        CREATE TABLE IF NOT EXISTS achievement_def (
            id          INTEGER PRIMARY KEY,
            block       TEXT,
            name        TEXT,
            title       TEXT NOT NULL,
            description TEXT,
            icon_path   TEXT
        );

        CREATE TABLE IF NOT EXISTS vehicle_def (
            tag           TEXT PRIMARY KEY,
            nation        TEXT,
            tier          INTEGER,
            vehicle_class TEXT,
            name          TEXT,
            short_name    TEXT,
            type_comp_descr INTEGER
        );

        CREATE TABLE IF NOT EXISTS mission_def (
            id            INTEGER PRIMARY KEY,
            key           TEXT NOT NULL,
            name          TEXT NOT NULL,
            campaign      INTEGER,
            operation     INTEGER,
            category      TEXT,
            description   TEXT,
            battles_goal  INTEGER,
            unique_vehicles INTEGER
        );

        CREATE TABLE IF NOT EXISTS battle_type_def (
            gui_type INTEGER PRIMARY KEY,
            title    TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS bonus_type_def (
            bonus_type INTEGER PRIMARY KEY,
            title      TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS meta (
            key   TEXT PRIMARY KEY,
            value TEXT
        );

        CREATE INDEX IF NOT EXISTS ix_replay_file_arena ON replay_file(arena_unique_id);
        CREATE INDEX IF NOT EXISTS ix_replay_file_map ON replay_file(map_name);
        CREATE INDEX IF NOT EXISTS ix_battle_map ON battle(map_name);
        CREATE INDEX IF NOT EXISTS ix_battle_date ON battle(date_time);
        CREATE INDEX IF NOT EXISTS ix_battle_player_vehicle ON battle_player(vehicle_type);
        CREATE INDEX IF NOT EXISTS ix_battle_player_account ON battle_player(account_dbid);
        CREATE INDEX IF NOT EXISTS ix_vehicle_def_comp ON vehicle_def(type_comp_descr);
        """;

    private const int SchemaVersion = 12;

    /// <summary>
    /// The single connection, opened in the constructor, shared by every method and closed only by
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection connection;

    /// <summary>
    /// Opens or creates the database at dbPath and brings its schema to SchemaVersion before the
    /// object can be used.
    /// </summary>
    public ReplayDatabase(string dbPath)
    {
        // GetFullPath resolves a bare file name against the current directory so its folder can be
        // found; GetDirectoryName returns null only for a root path, and then nothing is created.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (dir != null)
        {
            // Creates every missing folder level and does nothing when the folder already exists,
            // because SQLite creates the file but not its folder.
            Directory.CreateDirectory(dir);
        }

        // With pooling off, disposing the connection closes the file handle instead of keeping it
        // in a pool, so the file is released when Dispose returns.
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
            // WAL journaling with synchronous=NORMAL; foreign key enforcement stays off, which
            // matches a schema that declares no foreign keys.
            Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=OFF;");
            // Read once before anything changes: Migrate and the version write below both compare
            // against this original value. A freshly created file reports 0.
            int version = UserVersion();
            Migrate(version);
            // Runs after Migrate so that tables dropped there are recreated at once; on a current
            // database every CREATE is a no-op.
            Execute(Schema);
            // The version is written last, so if creating the schema throws, the old number stays
            // and the next open runs the migration again.
            if (version != SchemaVersion)
            {
                Execute($"PRAGMA user_version = {SchemaVersion}");
            }
        }
        catch
        {
            // A throwing constructor hands no object back to the caller, so the connection must be
            // closed here before the exception is rethrown unchanged.
            connection.Dispose();
            throw;
        }
    }

    private int UserVersion()
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Vor dem Anlegen des Schemas: bei abweichender Schemaversion alle Tabellen verwerfen. Alles wird beim ersten Import neu erzeugt.</summary>
    private void Migrate(int version)
    {
        // Drops tables only when old data exists: a new file also reports version 0, but it has no
        // replay_file, so nothing is dropped. Indexes go with their tables. The meta table is
        // dropped as well, so GetMeta returns null for every key afterwards.
        if (version != SchemaVersion && TableExists("replay_file"))
        {
            Execute("""
                DROP TABLE IF EXISTS battle_achievement; DROP TABLE IF EXISTS battle_vehicle; DROP TABLE IF EXISTS battle_player;
                DROP TABLE IF EXISTS battle; DROP TABLE IF EXISTS replay_file; DROP TABLE IF EXISTS replay_heat;
                DROP TABLE IF EXISTS achievement_def; DROP TABLE IF EXISTS battle_type_def; DROP TABLE IF EXISTS bonus_type_def; DROP TABLE IF EXISTS meta;
                DROP TABLE IF EXISTS vehicle_def; DROP TABLE IF EXISTS mission_def;
                """);
        }
    }

    /// <summary>
    /// Looks the name up in sqlite_master. EXISTS yields 1 or 0, so the result is true only for a
    /// table, not for an index or view of that name.
    /// </summary>
    private bool TableExists(string name)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name)";
        command.Parameters.AddWithValue("$name", name);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    /// Tag- und Kartenschlüssel aus den Replays, optional beschränkt auf die angegebenen Pfade.
    public (List<string> Tags, List<string> Maps) GetAssetKeys(IReadOnlyCollection<string>? paths = null)
    {
        // Collects every vehicle tag and map key referenced by imported replays, limited to the
        // given file paths when paths is not null. Both lists come from one command that returns
        // two result sets, which are read in order below.
        var tags = new List<string>();
        var maps = new List<string>();
        using SqliteCommand cmd = connection.CreateCommand();
        // The first statement merges three sources with UNION, which also removes duplicates:
        // non-empty player vehicle types, recorder vehicles containing a colon, and the
        // vehicle_def tags of battle_vehicle entries matched by type_comp_descr. The second
        // statement lists the distinct map names. NULL types, recorder vehicles and map names fail
        // their WHERE tests.
        if (paths == null)
        {
            cmd.CommandText = """
                SELECT vehicle_type FROM battle_player WHERE vehicle_type <> ''
                UNION SELECT recorder_vehicle FROM replay_file WHERE recorder_vehicle LIKE '%:%'
                UNION SELECT d.tag FROM battle_vehicle b JOIN vehicle_def d ON d.type_comp_descr = b.type_comp_descr;
                SELECT DISTINCT map_name FROM replay_file WHERE map_name IS NOT NULL;
                """;
        }
        else
        {
            // Binds each path as its own parameter $p0, $p1 and so on, and keeps the names. ToList
            // runs the Select at once, so the parameters exist before the SQL text is built. Paths
            // reach the SQL only as parameters.
            var names = paths.Select((path, i) => { cmd.Parameters.AddWithValue($"$p{i}", path); return $"$p{i}"; }).ToList();
            // An empty path collection matches no file, so empty lists are returned without
            // running a query.
            if (names.Count == 0)
            {
                return (tags, maps);
            }
            // Selects the chosen replay_file rows. The IN test uses the path column's NOCASE
            // collation, so paths match regardless of ASCII case. The text is repeated in a WITH
            // clause for both statements because a common table expression applies only to the
            // statement it starts.
            string chosen = "SELECT * FROM replay_file WHERE path IN (" + string.Join(", ", names) + ")";
            cmd.CommandText = $"""
                WITH chosen AS ({chosen})
                SELECT p.vehicle_type FROM battle_player p JOIN chosen c ON c.arena_unique_id = p.arena_unique_id WHERE p.vehicle_type <> ''
                UNION SELECT recorder_vehicle FROM chosen WHERE recorder_vehicle LIKE '%:%'
                UNION SELECT d.tag FROM battle_vehicle b JOIN chosen c ON c.arena_unique_id = b.arena_unique_id
                    JOIN vehicle_def d ON d.type_comp_descr = b.type_comp_descr;
                WITH chosen AS ({chosen})
                SELECT DISTINCT map_name FROM chosen WHERE map_name IS NOT NULL;
                """;
        }
        using SqliteDataReader reader = cmd.ExecuteReader();
        // First result set: vehicle tags, in whatever order SQLite returns them.
        while (reader.Read())
        {
            tags.Add(reader.GetString(0));
        }
        // Advances to the map names of the second statement; without this call the second loop
        // would end at once.
        reader.NextResult();
        while (reader.Read())
        {
            maps.Add(reader.GetString(0));
        }
        return (tags, maps);
    }

    /// Liest den Wert zu einem Schlüssel aus der Tabelle meta, null wenn der Schlüssel nicht vorhanden ist.
    public string? GetMeta(string key)
    {
        using SqliteCommand command = connection.CreateCommand();
        // A missing key gives no row, and ExecuteScalar returns null. A stored NULL value comes
        // back as DBNull, which the as cast also turns into null, so callers cannot tell the two
        // cases apart.
        command.CommandText = "SELECT value FROM meta WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// Ersetzt den Inhalt aller Tabellen der Spieldaten durch die ausgelesenen Werte.
    public void ReplaceGameData(WoTFileReader.GameData.GameDataSnapshot snapshot)
    {
        using SqliteTransaction tx = connection.BeginTransaction();
        // Runs inside the transaction, so an exception anywhere leaves the old definitions in
        // place when tx is disposed without commit. The meta table is not cleared; only its
        // game_data_version key is overwritten at the end.
        Execute("DELETE FROM achievement_def; DELETE FROM battle_type_def; DELETE FROM bonus_type_def; DELETE FROM vehicle_def; DELETE FROM mission_def;", tx);
        using (var batch = new BatchCommand(connection, tx,
            """
            INSERT INTO achievement_def (id, block, name, title, description, icon_path)
            VALUES ($id, $block, $name, $title, $description, $icon_path)
            """))
        {
            // A plain INSERT: two achievements with the same id make the second insert throw and
            // roll back the whole replacement.
            foreach (WoTFileReader.GameData.AchievementDefinition a in snapshot.Achievements)
            {
                batch.Set("$id", a.Id)
                    .Set("$block", a.Block)
                    .Set("$name", a.Name)
                    .Set("$title", a.Title)
                    .Set("$description", a.Description)
                    .Set("$icon_path", a.IconPath)
                    .Execute();
            }
        }
        // Battle type and bonus type titles are also plain inserts, keyed by their numeric type.
        using (var batch = new BatchCommand(connection, tx, "INSERT INTO battle_type_def (gui_type, title) VALUES ($gui_type, $title)"))
        {
            foreach ((int guiType, string title) in snapshot.BattleTypes)
            {
                batch.Set("$gui_type", guiType).Set("$title", title).Execute();
            }
        }
        using (var batch = new BatchCommand(connection, tx, "INSERT INTO bonus_type_def (bonus_type, title) VALUES ($bonus_type, $title)"))
        {
            foreach ((int bonusType, string title) in snapshot.BonusTypes)
            {
                batch.Set("$bonus_type", bonusType).Set("$title", title).Execute();
            }
        }
        // INSERT OR REPLACE: when two vehicles share a tag, the later one in snapshot.Vehicles
        // overwrites the earlier one instead of failing.
        using (var batch = new BatchCommand(connection, tx,
            """
            INSERT OR REPLACE INTO vehicle_def (tag, nation, tier, vehicle_class, name, short_name, type_comp_descr)
            VALUES ($tag, $nation, $tier, $class, $name, $short_name, $type_comp_descr)
            """))
        {
            foreach (WoTFileReader.GameData.VehicleDefinition d in snapshot.Vehicles)
            {
                batch.Set("$tag", d.Tag)
                    .Set("$nation", d.Nation)
                    .Set("$tier", d.Tier)
                    .Set("$class", d.VehicleClass)
                    .Set("$name", d.Name)
                    .Set("$short_name", d.ShortName)
                    .Set("$type_comp_descr", d.TypeCompDescr)
                    .Execute();
            }
        }
        // Missions are handled the same way, by id. UniqueVehicles is stored as 1 or 0 because
        // SQLite has no boolean type.
        using (var batch = new BatchCommand(connection, tx,
            """
            INSERT OR REPLACE INTO mission_def (id, key, name, campaign, operation, category, description, battles_goal, unique_vehicles)
            VALUES ($id, $key, $name, $campaign, $operation, $category, $description, $battles_goal, $unique)
            """))
        {
            foreach (WoTFileReader.GameData.MissionDefinition m in snapshot.Missions)
            {
                batch.Set("$id", m.Id)
                    .Set("$key", m.Key)
                    .Set("$name", m.Name)
                    .Set("$campaign", m.Campaign)
                    .Set("$operation", m.Operation)
                    .Set("$category", m.Category)
                    .Set("$description", m.Description)
                    .Set("$battles_goal", m.BattlesGoal)
                    .Set("$unique", m.UniqueVehicles ? 1 : 0)
                    .Execute();
            }
        }
        // Records which game data version is now loaded; GetMeta reads it back with the key
        // game_data_version.
        using (var batch = new BatchCommand(connection, tx, "INSERT OR REPLACE INTO meta (key, value) VALUES ('game_data_version', $value)"))
        {
            batch.Set("$value", snapshot.Version).Execute();
        }
        // Only this commit makes the deletions and the new rows visible, all together.
        tx.Commit();
    }

    /// <summary>Liste der bereits eingelesenen Dateien: Pfad → (Größe, Zeitstempel, war mit Fehler).</summary>
    public Dictionary<string, (long Size, long ModifiedTicks, bool Errored)> LoadKnownFiles()
    {
        // Keyed without regard to case, in line with the NOCASE path column, so a lookup by a
        // differently cased path still finds the file. ModifiedTicks is the mtime value that
        // WriteBatch stored from ParsedReplay.ModifiedTicks.
        var result = new Dictionary<string, (long, long, bool)>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        // The comparison status = 'error' yields 1 or 0 per row, read below as a boolean.
        // WriteBatch stores the lower-cased name of ParsedReplay.Status, so only a status named
        // Error counts.
        command.CommandText = "SELECT path, size, mtime, status = 'error' FROM replay_file";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Assigning by index instead of calling Add means that two paths differing only in
            // case keep the last row read instead of throwing.
            result[reader.GetString(0)] = (reader.GetInt64(1), reader.GetInt64(2), reader.GetBoolean(3));
        }
        return result;
    }

    /// <summary>Entfernt Dateien und ihre Kampfzeilen aus der Datenbank.</summary>
    public int RemoveFiles(IReadOnlyCollection<string> paths)
    {
        // Returns how many replay_file rows were deleted; paths that are not in the database are
        // skipped and not counted.
        if (paths.Count == 0)
        {
            return 0;
        }
        using SqliteTransaction tx = connection.BeginTransaction();
        // Arena ids of the removed replays, collected so their battle rows can be checked once all
        // files are gone.
        var arenas = new HashSet<long>();
        int removed = 0;
        using var delete = new BatchCommand(connection, tx, "DELETE FROM replay_file WHERE id = $id");
        // The path lookup also uses the NOCASE collation. All three commands are created once and
        // reused for every path.
        using var selectRow = new BatchCommand(connection, tx, "SELECT id, arena_unique_id FROM replay_file WHERE path = $path");
        using var deleteHeat = new BatchCommand(connection, tx, "DELETE FROM replay_heat WHERE replay_id = $id");
        foreach (string path in paths)
        {
            long id;
            // The reader is closed before the deletes below run on the same connection.
            using (SqliteDataReader reader = selectRow.Set("$path", path).ExecuteReader())
            {
                if (!reader.Read())
                {
                    // Skips an unknown path, or a path already removed earlier in this loop when
                    // the collection holds it twice, so it is not counted again.
                    continue;
                }
                id = reader.GetInt64(0);
                // A replay stored without an arena id has no battle rows to check.
                if (!reader.IsDBNull(1))
                {
                    arenas.Add(reader.GetInt64(1));
                }
            }
            // The heat row is keyed by the replay's id and nothing in the schema removes it along
            // with the replay row, so it is deleted here by the same id.
            deleteHeat.Set("$id", id).Execute();
            delete.Set("$id", id).Execute();
            removed++;
        }
        // Clears one arena from all four battle tables with a single command made of several
        // statements.
        using var deleteBattle = new BatchCommand(connection, tx,
            """
            DELETE FROM battle_player WHERE arena_unique_id = $arena;
            DELETE FROM battle_vehicle WHERE arena_unique_id = $arena;
            DELETE FROM battle_achievement WHERE arena_unique_id = $arena;
            DELETE FROM battle WHERE arena_unique_id = $arena;
            """);
        using var hasOther = new BatchCommand(connection, tx, "SELECT EXISTS (SELECT 1 FROM replay_file WHERE arena_unique_id = $arena)");
        // Battle rows are shared by every replay of the same arena, so they are deleted only when
        // no replay_file row for that arena remains. Example: the replays of two players of arena
        // 42 were imported. Removing one leaves battle 42 in place; removing the second, in this
        // call or a later one, deletes it.
        foreach (long arena in arenas)
        {
            if (Convert.ToInt64(hasOther.Set("$arena", arena).ExecuteScalar()) == 0)
            {
                deleteBattle.Set("$arena", arena).Execute();
            }
        }
        // Until this commit, an exception anywhere rolls back every deletion made by this call.
        tx.Commit();
        return removed;
    }

    /// Schreibt einen Schlüssel/Wert-Eintrag in die Tabelle meta.
    public void SetMeta(string key, string value)
    {
        using SqliteCommand command = connection.CreateCommand();
        // INSERT OR REPLACE overwrites an existing value for the same key.
        command.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES ($key, $value)";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>Schreibt einen Block eingelesener Replays in einer Transaktion.</summary>
    public void WriteBatch(IReadOnlyList<ParsedReplay> batch)
    {
        using SqliteTransaction tx = connection.BeginTransaction();

        // Upsert on the unique path: a re-imported file updates its row in place and keeps its id,
        // so the replay_heat row keyed by that id still belongs to it. INSERT OR REPLACE would
        // delete the row and assign a new id. imported_at is overwritten as well.
        using var replayInsert = new BatchCommand(connection, tx,
            """
            INSERT INTO replay_file (path, size, mtime, status, error, arena_unique_id, recorder_name, recorder_id,
                recorder_vehicle, recorder_team, recorder_mastery, credits_net, xp, recorder_stats, map_name, map_display_name,
                battle_type, date_time, client_version, server_name, has_mods, imported_at, raw_json)
            VALUES ($path, $size, $mtime, $status, $error, $arena, $recorder_name, $recorder_id,
                $recorder_vehicle, $recorder_team, $recorder_mastery, $credits_net, $xp, $recorder_stats, $map_name, $map_display_name,
                $battle_type, $date_time, $client_version, $server_name, $has_mods, $imported_at, $raw_json)
            ON CONFLICT(path) DO UPDATE SET
                size = excluded.size, mtime = excluded.mtime, status = excluded.status, error = excluded.error,
                arena_unique_id = excluded.arena_unique_id, recorder_name = excluded.recorder_name,
                recorder_id = excluded.recorder_id, recorder_vehicle = excluded.recorder_vehicle,
                recorder_team = excluded.recorder_team, recorder_mastery = excluded.recorder_mastery,
                credits_net = excluded.credits_net, xp = excluded.xp, recorder_stats = excluded.recorder_stats,
                map_name = excluded.map_name,
                map_display_name = excluded.map_display_name, battle_type = excluded.battle_type,
                date_time = excluded.date_time, client_version = excluded.client_version,
                server_name = excluded.server_name, has_mods = excluded.has_mods,
                imported_at = excluded.imported_at, raw_json = excluded.raw_json
            """);
        // INSERT OR IGNORE: the first replay imported for an arena creates the battle row, and
        // later replays of that battle, or a re-import of the same file, leave it unchanged. The
        // player, vehicle and achievement inserts below follow the same rule.
        using var battleInsert = new BatchCommand(connection, tx,
            """
            INSERT OR IGNORE INTO battle (arena_unique_id, map_name, map_display_name, battle_type, bonus_type,
                date_time, duration, winner_team, finish_reason, gui_type)
            VALUES ($arena, $map_name, $map_display_name, $battle_type, $bonus_type,
                $date_time, $duration, $winner_team, $finish_reason, $gui_type)
            """);
        using var achievementInsert = new BatchCommand(connection, tx,
            """
            INSERT OR IGNORE INTO battle_achievement (arena_unique_id, vehicle_id, achievement_id)
            VALUES ($arena, $vehicle_id, $achievement_id)
            """);
        using var playerInsert = new BatchCommand(connection, tx,
            """
            INSERT OR IGNORE INTO battle_player (arena_unique_id, vehicle_id, account_dbid, name, fake_name, clan, team,
                vehicle_type, type_comp_descr, max_health, damage_dealt, damage_assisted_radio, damage_assisted_track, damage_assisted_stun,
                damage_blocked, damage_received, kills, spotted, shots, direct_hits, piercings, xp, credits,
                capture_points, dropped_capture_points, mileage, life_time, survived, death_count)
            VALUES ($arena, $vehicle_id, $account_dbid, $name, $fake_name, $clan, $team,
                $vehicle_type, $type_comp_descr, $max_health, $damage_dealt, $damage_assisted_radio, $damage_assisted_track, $damage_assisted_stun,
                $damage_blocked, $damage_received, $kills, $spotted, $shots, $direct_hits, $piercings, $xp, $credits,
                $capture_points, $dropped_capture_points, $mileage, $life_time, $survived, $death_count)
            """);
        using var vehicleInsert = new BatchCommand(connection, tx,
            """
            INSERT OR IGNORE INTO battle_vehicle (arena_unique_id, vehicle_id, type_comp_descr, tank_index,
                damage_dealt, damage_assisted_radio, damage_assisted_track, damage_assisted_stun,
                damage_blocked, damage_received, kills, spotted, shots, direct_hits, piercings, xp, credits,
                capture_points, dropped_capture_points, mileage, life_time, death_count, survived)
            VALUES ($arena, $vehicle_id, $type_comp_descr, $tank_index,
                $damage_dealt, $damage_assisted_radio, $damage_assisted_track, $damage_assisted_stun,
                $damage_blocked, $damage_received, $kills, $spotted, $shots, $direct_hits, $piercings, $xp, $credits,
                $capture_points, $dropped_capture_points, $mileage, $life_time, $death_count, $survived)
            """);
        // Looks up the replay's id by path inside the insert, so it must run after replayInsert
        // for the same item; a path with no replay_file row inserts nothing. OR REPLACE overwrites
        // the heat of a re-imported file.
        using var heatInsert = new BatchCommand(connection, tx,
            """
            INSERT OR REPLACE INTO replay_heat (replay_id, gameplay_id, presence, deaths, shots, damage_taken, damage_dealt, hits_dealt, hits_taken)
            SELECT id, $gameplay_id, $presence, $deaths, $shots, $damage_taken, $damage_dealt, $hits_dealt, $hits_taken FROM replay_file WHERE path = $path
            """);

        // One UTC timestamp for the whole batch, in the same text format as date_time.
        string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (ParsedReplay item in batch)
        {
            ReplayOverview? overview = item.Overview;
            BattleResult? battle = item.Battle;
            // Converted once and used for both replay_file and battle.
            string? dateTime = ToIsoDate(overview?.DateTime);
            // The recorder's own vehicle is the first overview vehicle whose name equals
            // PlayerName. When none matches, recorder_vehicle falls back to overview.PlayerVehicle
            // and recorder_team stays NULL.
            VehicleData? recorderVehicle = overview?.Vehicles?.Values.FirstOrDefault(v => v.name == overview.PlayerName);
            RecorderStats? recorder = battle?.Recorder;

            // Every parameter is set for every item, because BatchCommand keeps old values and a
            // skipped Set would repeat the previous replay's value. Nullable sources become SQL
            // NULL, so a replay without overview or battle still gets a row with its path, size,
            // mtime, status and error. recorder_stats holds the RecorderStats serialized as JSON.
            replayInsert.Set("$path", item.Path)
                .Set("$size", item.Size)
                .Set("$mtime", item.ModifiedTicks)
                .Set("$status", item.Status.ToString().ToLowerInvariant())
                .Set("$error", item.Error)
                .Set("$arena", battle?.arenaUniqueID)
                .Set("$recorder_name", overview?.PlayerName)
                .Set("$recorder_id", overview?.PlayerID)
                .Set("$recorder_vehicle", recorderVehicle?.vehicleType ?? overview?.PlayerVehicle)
                .Set("$recorder_team", recorderVehicle?.team)
                .Set("$recorder_mastery", recorder?.MarkOfMastery)
                .Set("$credits_net", recorder?.NetCredits)
                .Set("$xp", recorder?.Xp)
                .Set("$recorder_stats", recorder == null ? null : JsonSerializer.Serialize(recorder, ReplayJsonContext.Default.RecorderStats))
                .Set("$map_name", overview?.MapName)
                .Set("$map_display_name", overview?.MapDisplayName)
                .Set("$battle_type", overview?.BattleType)
                .Set("$date_time", dateTime)
                .Set("$client_version", overview?.ClientVersion)
                .Set("$server_name", overview?.ServerName)
                .Set("$has_mods", overview == null ? null : overview.HasMods ? 1 : 0)
                .Set("$imported_at", now)
                .Set("$raw_json", item.RawResultJson)
                .Execute();

            // Writes a heat row only when the item carries heat data; otherwise replay_heat is not
            // touched for this item.
            ReplayHeat? heat = item.Heat;
            if (heat != null)
            {
                heatInsert
                    .Set("$path", item.Path)
                    .Set("$gameplay_id", heat.GameplayId)
                    .Set("$presence", heat.Presence)
                    .Set("$deaths", heat.Deaths)
                    .Set("$shots", heat.Shots)
                    .Set("$damage_taken", heat.DamageTaken)
                    .Set("$damage_dealt", heat.DamageDealt)
                    .Set("$hits_dealt", heat.HitsDealt)
                    .Set("$hits_taken", heat.HitsTaken)
                    .Execute();
            }

            // The battle tables are filled only for a non-zero arena id, since that id is their
            // key; replay_file above still stores whatever id the result had, including 0.
            if (battle != null && battle.arenaUniqueID != 0)
            {
                battleInsert.Set("$arena", battle.arenaUniqueID)
                    .Set("$map_name", overview?.MapName)
                    .Set("$map_display_name", overview?.MapDisplayName)
                    .Set("$battle_type", overview?.BattleType)
                    .Set("$bonus_type", battle.common?.bonusType)
                    .Set("$date_time", dateTime)
                    .Set("$duration", battle.common?.duration)
                    .Set("$winner_team", battle.common?.winnerTeam)
                    .Set("$finish_reason", battle.common?.finishReason)
                    .Set("$gui_type", battle.common?.guiType)
                    .Execute();

                if (battle.vehicles != null)
                {
                    foreach ((string vehKey, List<VehicleResult> modules) in battle.vehicles)
                    {
                        // Panzer ohne Spielaufnahme (common/privates) bleiben außen vor
                        if (modules.Count == 0 || !long.TryParse(vehKey, out long vehicleId))
                        {
                            continue;
                        }
                        // More than one result entry for a vehicle id marks a player who drove
                        // several tanks. battle_player then gets the Sum of all entries and
                        // battle_vehicle gets one row per entry. Example: two entries with
                        // damageDealt 1200 and 800 give one battle_player row built from their Sum
                        // and two battle_vehicle rows holding 1200 and 800.
                        bool frontline = modules.Count > 1;
                        VehicleResult sum = VehicleResult.Sum(modules);
                        BattlePlayer? player = null;
                        // Players are keyed by account id as an invariant-culture string. When no
                        // entry exists, player stays null and the name and clan fall back to the
                        // vehicle data.
                        battle.players?.TryGetValue(sum.accountDBID.ToString(CultureInfo.InvariantCulture), out player);

                        VehicleData? pb = null;
                        VehicleData? ov = null;
                        // Per-vehicle details come from the post-battle vehicle list, with the
                        // overview's entry used in its place when that entry lacks a vehicle type.
                        // If the overview has no entry either, pb stays as it was.
                        battle.PostBattleVehicles?.TryGetValue(vehKey, out pb);
                        overview?.Vehicles?.TryGetValue(vehKey, out ov);
                        if (string.IsNullOrEmpty(pb?.vehicleType))
                        {
                            pb = ov ?? pb;
                        }
                        // For a player with several tanks, the overview's vehicle type is
                        // preferred when present; otherwise pb's type is used.
                        string? typeString = frontline && !string.IsNullOrEmpty(ov?.vehicleType) ? ov.vehicleType : pb?.vehicleType;

                        // The name is taken from realName, then name, then the vehicle data's
                        // name. A type_comp_descr of 0 is stored as NULL. A deathReason of -1
                        // counts as survived: -1 gives 1, and any other value, such as 0, gives 0.
                        playerInsert.Set("$arena", battle.arenaUniqueID)
                            .Set("$vehicle_id", vehicleId)
                            .Set("$account_dbid", sum.accountDBID)
                            .Set("$name", player?.realName ?? player?.name ?? pb?.name)
                            .Set("$fake_name", pb?.fakeName)
                            .Set("$clan", player?.clanAbbrev ?? pb?.clanAbbrev)
                            .Set("$team", sum.team)
                            .Set("$vehicle_type", typeString)
                            .Set("$type_comp_descr", sum.typeCompDescr == 0 ? null : sum.typeCompDescr)
                            .Set("$max_health", pb?.maxHealth)
                            .Set("$damage_dealt", sum.damageDealt)
                            .Set("$damage_assisted_radio", sum.damageAssistedRadio)
                            .Set("$damage_assisted_track", sum.damageAssistedTrack)
                            .Set("$damage_assisted_stun", sum.damageAssistedStun)
                            .Set("$damage_blocked", sum.damageBlockedByArmor)
                            .Set("$damage_received", sum.damageReceived)
                            .Set("$kills", sum.kills)
                            .Set("$spotted", sum.spotted)
                            .Set("$shots", sum.shots)
                            .Set("$direct_hits", sum.directEnemyHits)
                            .Set("$piercings", sum.piercingEnemyHits)
                            .Set("$xp", sum.xp)
                            .Set("$credits", sum.credits)
                            .Set("$capture_points", sum.capturePoints)
                            .Set("$dropped_capture_points", sum.droppedCapturePoints)
                            .Set("$mileage", sum.mileage)
                            .Set("$life_time", sum.lifeTime)
                            .Set("$survived", sum.deathReason == -1 ? 1 : 0)
                            .Set("$death_count", sum.deathCount)
                            .Execute();

                        // Writes rows only for players with several tanks. The key includes
                        // type_comp_descr, so a second entry with the same type under one vehicle
                        // id is ignored.
                        if (frontline)
                        {
                            foreach (VehicleResult m in modules)
                            {
                                vehicleInsert.Set("$arena", battle.arenaUniqueID)
                                    .Set("$vehicle_id", vehicleId)
                                    .Set("$type_comp_descr", m.typeCompDescr)
                                    .Set("$tank_index", m.index)
                                    .Set("$damage_dealt", m.damageDealt)
                                    .Set("$damage_assisted_radio", m.damageAssistedRadio)
                                    .Set("$damage_assisted_track", m.damageAssistedTrack)
                                    .Set("$damage_assisted_stun", m.damageAssistedStun)
                                    .Set("$damage_blocked", m.damageBlockedByArmor)
                                    .Set("$damage_received", m.damageReceived)
                                    .Set("$kills", m.kills)
                                    .Set("$spotted", m.spotted)
                                    .Set("$shots", m.shots)
                                    .Set("$direct_hits", m.directEnemyHits)
                                    .Set("$piercings", m.piercingEnemyHits)
                                    .Set("$xp", m.xp)
                                    .Set("$credits", m.credits)
                                    .Set("$capture_points", m.capturePoints)
                                    .Set("$dropped_capture_points", m.droppedCapturePoints)
                                    .Set("$mileage", m.mileage)
                                    .Set("$life_time", m.lifeTime)
                                    .Set("$death_count", m.deathCount)
                                    .Set("$survived", m.deathReason == -1 ? 1 : 0)
                                    .Execute();
                            }
                        }

                        // Achievements: der Wert je Panzer summiert sich über alle Module; Auszeichnungen des
                        // Aufnehmenden gehören der jeweiligen Aufnahme und werden nur beim passenden Panzer ergänzt
                        IEnumerable<int> achievements = modules.SelectMany(m => m.achievements ?? []);
                        // The recorder's achievements are added only to the tank of the player
                        // whose realName equals the overview's PlayerName.
                        if (battle.RecorderAchievements != null && player != null && player.realName == overview?.PlayerName)
                        {
                            achievements = achievements.Union(battle.RecorderAchievements);
                        }
                        // Distinct removes ids repeated across entries, so each achievement id is
                        // inserted once per vehicle; OR IGNORE also skips ids already stored for
                        // that arena by an earlier replay.
                        foreach (int achievementId in achievements.Distinct())
                        {
                            achievementInsert.Set("$arena", battle.arenaUniqueID)
                                .Set("$vehicle_id", vehicleId)
                                .Set("$achievement_id", achievementId)
                                .Execute();
                        }
                    }
                }
            }
        }
        // All rows of the batch become visible together. An exception before this point rolls back
        // the whole batch, including its replay_file rows.
        tx.Commit();
    }

    /// <summary>
    /// Converts the replay's day-first dotted date into the sortable year-month-day form stored in
    /// date_time, keeping the time part. A null stays null, and text in any other format is
    /// returned unchanged rather than dropped, so date_time can hold unconverted text.
    /// </summary>
    private static string? ToIsoDate(string? wotDate)
    {
        if (wotDate != null && DateTime.TryParseExact(wotDate, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
        {
            return parsed.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        return wotDate;
    }

    /// <summary>
    /// Runs SQL that returns no rows and may hold several statements. While a transaction is open,
    /// Microsoft.Data.Sqlite requires each command on that connection to carry the transaction, so
    /// callers inside one pass tx.
    /// </summary>
    private void Execute(string sql, SqliteTransaction? tx = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the connection; with pooling off, this releases the database file. BatchCommand
    /// instances are disposed by their own using statements.
    /// </summary>
    public void Dispose() => connection.Dispose();

    /// Wiederverwendbarer Befehl mit benannten Parametern, der in einer Schleife mit verschiedenen Werten ausgeführt wird.
    private sealed class BatchCommand : IDisposable
    {
        /// <summary>
        /// Created once per statement and transaction, then run once per row with new values.
        /// </summary>
        private readonly SqliteCommand command;
        /// <summary>
        /// Parameters by name, so a repeated Set changes the existing parameter instead of adding a
        /// second one with the same name.
        /// </summary>
        private readonly Dictionary<string, SqliteParameter> parameters = [];

        /// <summary>
        /// The command is bound to tx and can be used only while that transaction is open.
        /// </summary>
        public BatchCommand(SqliteConnection connection, SqliteTransaction tx, string sql)
        {
            command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
        }

        /// <summary>
        /// Adds the parameter on first use and afterwards only updates its value. Values persist
        /// between executions, so every parameter must be set before each Execute. Returns this so
        /// that calls can be chained.
        /// </summary>
        public BatchCommand Set(string name, object? value)
        {
            if (!parameters.TryGetValue(name, out SqliteParameter? parameter))
            {
                parameter = command.Parameters.Add(new SqliteParameter(name, null));
                parameters[name] = parameter;
            }
            // null becomes DBNull.Value, which is bound as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            return this;
        }

        public void Execute() => command.ExecuteNonQuery();

        /// <summary>
        /// The caller owns the returned reader and disposes it, as RemoveFiles does.
        /// </summary>
        public SqliteDataReader ExecuteReader() => command.ExecuteReader();

        /// <summary>
        /// Returns the first column of the first row; used here for EXISTS checks.
        /// </summary>
        public object? ExecuteScalar() => command.ExecuteScalar();

        public void Dispose() => command.Dispose();
    }
}
