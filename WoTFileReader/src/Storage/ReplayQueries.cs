/*
 * Reads the replay database in read-only mode and turns its rows into the list, statistics,
 * heat-map, battle-detail and summary-table models the rest of the program shows. Every public
 * method opens its own connection, runs one or more SQL queries and maps columns by position into
 * records, so the column order in each SELECT must match the indexes read afterwards. Shared SQL
 * fragments resolve a readable mode title and strip a "_7x7" suffix from vehicle tags before
 * catalogue lookups. Small static helpers turn NULL columns into C# nulls, combine winner and
 * recorder team into an outcome, and build vehicle info from five consecutive columns.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WoTFileReader.GameData;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Statistics;

namespace WoTFileReader.Storage;

public class ReplayQueries
{
    /// <summary>
    /// Built once in the constructor; every query opens a fresh connection from it, so the class
    /// keeps no open connection between calls.
    /// </summary>
    private readonly string connectionString;

    public ReplayQueries(string dbPath)
    {
        // Read-only mode means none of the queries here can change the database file.
        connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString();
    }

    /// <summary>
    /// For each bonus type, the alphabetically smallest title of any battle whose gui type has a
    /// definition. It opens a WITH clause, so it must come first in a statement; GetBattleFacts
    /// appends a comma to chain a second CTE after it.
    /// </summary>
    private const string ModeByBonusType = """
        WITH mode_by_bonus AS (
            SELECT b.bonus_type, MIN(t.title) AS title
            FROM battle b JOIN battle_type_def t ON t.gui_type = b.gui_type
            GROUP BY b.bonus_type)
        """;

    /// <summary>
    /// Mode title fallback chain: bonus type title, then gui type title, then the mode_by_bonus
    /// title, then "Modus " plus the raw number. It needs the aliases r and b from the surrounding
    /// query and bt, t and mb from ModeJoins.
    /// </summary>
    private const string ModeColumn =
        "COALESCE(bt.title, t.title, mb.title, 'Modus ' || r.battle_type)";

    /// <summary>
    /// Battle type 46 is looked up as bonus type 1; every other battle type is looked up under its
    /// own number. mode_by_bonus exists only when ModeByBonusType starts the same statement.
    /// </summary>
    private const string ModeJoins = """
        LEFT JOIN bonus_type_def bt ON bt.bonus_type = CASE r.battle_type WHEN 46 THEN 1 ELSE r.battle_type END
        LEFT JOIN battle_type_def t ON t.gui_type = b.gui_type
        LEFT JOIN mode_by_bonus mb ON mb.bonus_type = r.battle_type
        """;

    /// <summary>
    /// One row per replay file, newest first by column 2, which is the battle date when a battle
    /// row exists and otherwise the file date.
    /// </summary>
    public List<ReplayListItem> GetReplays()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // The recorder's own player row is matched by name. Because SQL addition with any NULL
        // yields NULL, the assisted-damage sum is NULL when one of its three parts is missing. The
        // last column counts battle_vehicle rows for the recorder's vehicle id.
        command.CommandText = $"""
            {ModeByBonusType}
            SELECT r.id, COALESCE(b.date_time, r.date_time), COALESCE(r.map_display_name, r.map_name), r.map_name,
                   COALESCE(p.vehicle_type, r.recorder_vehicle), v.name, v.short_name, v.tier, v.vehicle_class,
                   r.recorder_name, b.winner_team, r.recorder_team,
                   p.damage_dealt, p.damage_assisted_radio + p.damage_assisted_track + p.damage_assisted_stun,
                   COALESCE(r.xp, p.xp), p.kills, p.spotted, r.credits_net, p.survived,
                   r.status, r.arena_unique_id, r.path, {ModeColumn}, r.recorder_mastery,
                   (SELECT COUNT(*) FROM battle_vehicle bv WHERE bv.arena_unique_id = p.arena_unique_id AND bv.vehicle_id = p.vehicle_id)
            FROM replay_file r
            LEFT JOIN battle b ON b.arena_unique_id = r.arena_unique_id
            LEFT JOIN battle_player p ON p.arena_unique_id = r.arena_unique_id AND p.name = r.recorder_name
            LEFT JOIN vehicle_def v ON v.tag = {baseTag("COALESCE(p.vehicle_type, r.recorder_vehicle)")}
            {ModeJoins}
            ORDER BY 2 DESC
            """;

        using var reader = command.ExecuteReader();
        var result = new List<ReplayListItem>();
        while (reader.Read())
        {
            // Columns 4 to 8 feed vehicle(), and 10 and 11 feed outcome(). Status (19) and path
            // (21) are read with GetString, so those columns must not be NULL. The tank count is
            // at least 1, so a recorder without battle_vehicle rows still counts one tank.
            result.Add(new ReplayListItem(
                reader.GetInt64(0), stringOrNull(reader, 1), stringOrNull(reader, 2), stringOrNull(reader, 3),
                vehicle(reader, 4), stringOrNull(reader, 9), outcome(intOrNull(reader, 10), intOrNull(reader, 11)),
                intOrNull(reader, 12), intOrNull(reader, 13), intOrNull(reader, 14), intOrNull(reader, 15),
                intOrNull(reader, 16), intOrNull(reader, 17), reader.IsDBNull(18) ? null : reader.GetInt32(18) == 1,
                reader.GetString(19), reader.IsDBNull(20) ? null : reader.GetInt64(20), reader.GetString(21),
                stringOrNull(reader, 22), intOrNull(reader, 23), Math.Max(1, intOrNull(reader, 24) ?? 1)));
        }
        return result;
    }

    /// <summary>Vehicle data for all known tank ids (decoded from crew tank_ids).</summary>
    public Dictionary<int, VehicleInfo> GetVehiclesByTankId()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // Rows without a type_comp_descr are left out because they cannot be keyed.
        command.CommandText =
            "SELECT type_comp_descr, tag, name, short_name, tier, vehicle_class FROM vehicle_def WHERE type_comp_descr IS NOT NULL";
        using var reader = command.ExecuteReader();
        var result = new Dictionary<int, VehicleInfo>();
        while (reader.Read())
        {
            // Columns 1 to 5 supply tag, name, short name, tier and class. Rows with an empty tag
            // give null and are skipped, and a repeated id keeps the last row read.
            var info = vehicle(reader, 1);
            if (info is not null)
                result[reader.GetInt32(0)] = info;
        }
        return result;
    }

    /// <summary>All readable replays as statistics input, oldest first.</summary>
    public List<BattleFact> GetBattleFacts()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // Error replays are excluded. battle_tiers takes the lowest and highest catalogue tier
        // among all players of a battle after stripping the "_7x7" suffix, and players whose
        // vehicle is not in the catalogue do not affect that range.
        command.CommandText = $"""
            {ModeByBonusType},
            battle_tiers AS (
                SELECT p.arena_unique_id, MIN(v.tier) AS min_tier, MAX(v.tier) AS max_tier
                FROM battle_player p
                JOIN vehicle_def v ON v.tag = {baseTag("p.vehicle_type")}
                GROUP BY p.arena_unique_id)
            SELECT r.id, COALESCE(b.date_time, r.date_time), r.recorder_name,
                   COALESCE(r.map_display_name, r.map_name), {ModeColumn},
                   COALESCE(p.vehicle_type, r.recorder_vehicle), v.name, v.tier, v.vehicle_class,
                   b.winner_team, r.recorder_team,
                   p.damage_dealt, p.damage_assisted_radio + p.damage_assisted_track + p.damage_assisted_stun,
                   COALESCE(r.xp, p.xp), r.credits_net, p.kills, p.spotted, p.damage_blocked, p.survived,
                   b.duration, t.min_tier, t.max_tier, r.recorder_mastery, r.arena_unique_id, h.hits_dealt, h.hits_taken,
                   p.shots, p.direct_hits, p.piercings, p.damage_received, p.life_time, p.mileage
            FROM replay_file r
            LEFT JOIN replay_heat h ON h.replay_id = r.id
            LEFT JOIN battle b ON b.arena_unique_id = r.arena_unique_id
            LEFT JOIN battle_player p ON p.arena_unique_id = r.arena_unique_id AND p.name = r.recorder_name
            LEFT JOIN vehicle_def v ON v.tag = {baseTag("COALESCE(p.vehicle_type, r.recorder_vehicle)")}
            LEFT JOIN battle_tiers t ON t.arena_unique_id = r.arena_unique_id
            {ModeJoins}
            WHERE r.status <> 'error'
            ORDER BY r.id
            """;

        using var reader = command.ExecuteReader();
        var result = new List<BattleFact>();
        // Ordinal comparison, since keys combine ids and player names.
        var seenBattles = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var dateText = stringOrNull(reader, 1);
            var player = stringOrNull(reader, 2) ?? "";
            var vehicleTag = stringOrNull(reader, 5) ?? "";
            // Auto-saved and manual copies of one battle must not double-count
            // in the cross-replay statistics; prefer the arena id, which also
            // catches duplicates whose start times differ (clock changes).
            long? arenaId = reader.IsDBNull(23) ? null : reader.GetInt64(23);
            // Example: arena 123 recorded by "A" gives "123|A" for both the auto-saved and the
            // manual copy. Without an arena id the key is date, player and vehicle tag. Rows
            // arrive in id order, so the lowest replay id of each battle is the one kept.
            var battleKey = arenaId is { } id ? $"{id}|{player}" : $"{dateText}|{player}|{vehicleTag}";
            if (!seenBattles.Add(battleKey))
                continue;
            // Whether the fact is tied to an arena id; stored alongside the fact so statistics can
            // tell key kinds apart.
            var knownArena = arenaId is not null;
            // Unknown vehicle names fall back to VehicleNames.Pretty of the tag, unknown tier
            // becomes 0 and nation comes from the tag. A date that does not parse with the
            // invariant culture becomes null. Mastery defaults to 0, and the two heat blobs may be
            // null before HitCounts.Unpack receives them.
            result.Add(new BattleFact(
                reader.GetInt64(0),
                DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
                player,
                stringOrNull(reader, 3) ?? "", stringOrNull(reader, 4) ?? "",
                vehicleTag,
                stringOrNull(reader, 6) ?? ReplayData.VehicleNames.Pretty(vehicleTag),
                intOrNull(reader, 7) ?? 0, stringOrNull(reader, 8) ?? "",
                VehicleLabels.NationOf(vehicleTag),
                knownArena, outcome(intOrNull(reader, 9), intOrNull(reader, 10)),
                intOrNull(reader, 11), intOrNull(reader, 12), intOrNull(reader, 13),
                intOrNull(reader, 14), intOrNull(reader, 15), intOrNull(reader, 16), intOrNull(reader, 17),
                reader.IsDBNull(18) ? null : reader.GetInt32(18) == 1,
                intOrNull(reader, 19), intOrNull(reader, 20), intOrNull(reader, 21), intOrNull(reader, 22) ?? 0,
                HitCounts.Unpack(reader.IsDBNull(24) ? null : (byte[])reader[24]),
                HitCounts.Unpack(reader.IsDBNull(25) ? null : (byte[])reader[25]),
                intOrNull(reader, 26), intOrNull(reader, 27), intOrNull(reader, 28),
                intOrNull(reader, 29), intOrNull(reader, 30), intOrNull(reader, 31)));
        }
        return result;
    }

    /// <summary>
    /// One replay that has heat data, with its internal map name, the display title and the
    /// recorder's team when known.
    /// </summary>
    public record HeatReplayInfo(long ReplayId, string MapName, string MapTitle,
        string? GameplayId, int? Team);

    public List<HeatReplayInfo> GetHeatReplays()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // The inner join keeps only replays that have a heat row, and rows without an internal map
        // name are left out.
        command.CommandText = """
            SELECT h.replay_id, r.map_name, COALESCE(r.map_display_name, r.map_name), h.gameplay_id, r.recorder_team
            FROM replay_heat h JOIN replay_file r ON r.id = h.replay_id
            WHERE r.map_name IS NOT NULL
            """;
        using var reader = command.ExecuteReader();
        var result = new List<HeatReplayInfo>();
        // MapTitle falls back to the internal map name when no display name is stored.
        while (reader.Read())
            result.Add(new HeatReplayInfo(reader.GetInt64(0), reader.GetString(1),
                stringOrNull(reader, 2) ?? reader.GetString(1), stringOrNull(reader, 3), intOrNull(reader, 4)));
        return result;
    }

    /// <summary>Per-cell heat grids of all replays on a map, keyed by replay id.</summary>
    public Dictionary<long, ReplayHeat> GetHeat(string mapName)
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // Filters on the internal map name, the same value GetHeatReplays returns as MapName, not
        // on the display title.
        command.CommandText = """
            SELECT h.replay_id, h.gameplay_id, h.presence, h.deaths, h.shots, h.damage_taken, h.damage_dealt
            FROM replay_heat h JOIN replay_file r ON r.id = h.replay_id
            WHERE r.map_name = $map
            """;
        command.Parameters.AddWithValue("$map", mapName);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<long, ReplayHeat>();
        // The five grids are read as raw byte arrays. The last two ReplayHeat slots are not loaded
        // here and stay null. A repeated replay id keeps the last row.
        while (reader.Read())
            result[reader.GetInt64(0)] = new ReplayHeat(stringOrNull(reader, 1),
                reader.GetFieldValue<byte[]>(2), reader.GetFieldValue<byte[]>(3),
                reader.GetFieldValue<byte[]>(4), reader.GetFieldValue<byte[]>(5),
                reader.GetFieldValue<byte[]>(6), null, null);
        return result;
    }

    /// <summary>
    /// Builds the full detail view of one replay in four queries on one connection: header,
    /// achievements, crew tanks and players. Later steps use the arena id read first, and mastery
    /// and mission lookups reuse the same connection.
    /// </summary>
    public BattleDetails? GetBattle(long replayId)
    {
        using var connection = open();
        long arenaId;
        string? recorderName, statsJson, map, mapName, dateTime, mode, server, version;
        int masteryLevel, duration, winner, finishReason;

        // Each command and reader sits in its own block, so it is disposed before the next query
        // on the connection runs.
        using (var command = connection.CreateCommand())
        {
            // Uses an inner join on battle, so a replay without a battle row returns null just
            // like a missing id. This mode lookup skips the 46 mapping and the mode_by_bonus
            // fallback, so mode can be null here.
            command.CommandText = """
                SELECT r.arena_unique_id, r.recorder_name, r.recorder_mastery, r.recorder_stats,
                       COALESCE(b.map_display_name, b.map_name), b.map_name, b.date_time, b.duration, b.winner_team,
                       b.finish_reason, COALESCE(bt.title, t.title), r.server_name, r.client_version
                FROM replay_file r
                JOIN battle b ON b.arena_unique_id = r.arena_unique_id
                LEFT JOIN bonus_type_def bt ON bt.bonus_type = r.battle_type
                LEFT JOIN battle_type_def t ON t.gui_type = b.gui_type
                WHERE r.id = $id
                """;
            command.Parameters.AddWithValue("$id", replayId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            arenaId = reader.GetInt64(0); recorderName = stringOrNull(reader, 1); masteryLevel = intOrNull(reader, 2) ?? 0;
            statsJson = stringOrNull(reader, 3); map = stringOrNull(reader, 4); mapName = stringOrNull(reader, 5);
            dateTime = stringOrNull(reader, 6); duration = intOrNull(reader, 7) ?? 0; winner = intOrNull(reader, 8) ?? 0;
            finishReason = intOrNull(reader, 9) ?? 0; mode = stringOrNull(reader, 10); server = stringOrNull(reader, 11);
            version = stringOrNull(reader, 12);
        }

        // Achievements per vehicle id, kept in the order of definition block and id, so each
        // player's list is already sorted.
        var achievements = new Dictionary<long, List<AchievementInfo>>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT a.vehicle_id, d.id, d.title, d.description, d.icon_path
                FROM battle_achievement a JOIN achievement_def d ON d.id = a.achievement_id
                WHERE a.arena_unique_id = $arena
                ORDER BY d.block, d.id
                """;
            command.Parameters.AddWithValue("$arena", arenaId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var vehicleId = reader.GetInt64(0);
                // The first row for a vehicle id creates its list. Later rows append to the same
                // list through the out variable.
                if (!achievements.TryGetValue(vehicleId, out var list))
                    achievements[vehicleId] = list = new List<AchievementInfo>();
                list.Add(new AchievementInfo(reader.GetInt32(1), reader.GetString(2),
                    stringOrNull(reader, 3), stringOrNull(reader, 4)));
            }
        }

        // Lagerfahrzeuge aller Mannschaftsglieder. Katalog nach der Panzer-ID,
        // nicht per Textvergleich: deutsche Panzer heißen im Katalog "Germany_…",
        // im Crew-Block aber "G97_…".
        var crewTanks = new Dictionary<long, List<PlayerTank>>();
        using (var command = connection.CreateCommand())
        {
            // The catalogue is joined on type_comp_descr; tanks missing from it still appear, with
            // a null vehicle.
            command.CommandText = """
                SELECT t.vehicle_id, t.type_comp_descr, d.tag, d.name, d.short_name, d.tier, d.vehicle_class, t.tank_index,
                       t.damage_dealt, t.damage_assisted_radio + t.damage_assisted_track + t.damage_assisted_stun,
                       t.damage_blocked, t.kills, t.spotted, t.xp, t.life_time, t.death_count, t.survived
                FROM battle_vehicle t LEFT JOIN vehicle_def d ON d.type_comp_descr = t.type_comp_descr
                WHERE t.arena_unique_id = $arena
                ORDER BY t.tank_index
                """;
            command.Parameters.AddWithValue("$arena", arenaId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var vehicleId = reader.GetInt64(0);
                if (!crewTanks.TryGetValue(vehicleId, out var list))
                    crewTanks[vehicleId] = list = new List<PlayerTank>();
                // Columns 2 to 6 form the vehicle. Missing numbers become 0, and survived is true
                // only for the value 1.
                list.Add(new PlayerTank(reader.GetInt32(1), vehicle(reader, 2), intOrNull(reader, 7) ?? 0,
                    intOrNull(reader, 8) ?? 0, intOrNull(reader, 9) ?? 0, intOrNull(reader, 10) ?? 0,
                    intOrNull(reader, 11) ?? 0,
                    intOrNull(reader, 12) ?? 0, intOrNull(reader, 13) ?? 0, intOrNull(reader, 14) ?? 0,
                    intOrNull(reader, 15) ?? 0, intOrNull(reader, 16) == 1));
            }
        }

        // LEFT JOIN: an "artillery"/"pass" replay records a vehicle type that is
        // not in the vehicle catalogue — the player name must still be shown.
        using var playerCommand = connection.CreateCommand();
        // Players are grouped by team and ranked by XP within each team. The vehicle columns 5 to
        // 9 use the stripped tag for the catalogue join, while the account id in column 19 is read
        // as non-null. The type id falls back to the catalogue's.
        playerCommand.CommandText = $"""
            SELECT p.vehicle_id, p.name, p.fake_name, p.clan, p.team,
                   p.vehicle_type, v.name, v.short_name, v.tier, v.vehicle_class,
                   p.damage_dealt, p.damage_assisted_radio, p.damage_assisted_track, p.damage_assisted_stun,
                   p.damage_blocked, p.kills, p.spotted, p.xp, p.survived, p.account_dbid, COALESCE(p.type_comp_descr, v.type_comp_descr),
                   p.damage_received, p.shots, p.direct_hits, p.piercings, p.capture_points, p.dropped_capture_points,
                   p.mileage, p.life_time, p.death_count
            FROM battle_player p
            LEFT JOIN vehicle_def v ON v.tag = {baseTag("p.vehicle_type")}
            WHERE p.arena_unique_id = $arena
            ORDER BY p.team, p.xp DESC
            """;
        playerCommand.Parameters.AddWithValue("$arena", arenaId);
        var players = new List<BattlePlayerRow>();
        using (var reader = playerCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                var vehicleId = reader.GetInt64(0);
                var name = stringOrNull(reader, 1);
                // A player is flagged as recorder only by exact name match with the replay's
                // recorder. Players without achievements get an empty array instead of null.
                players.Add(new BattlePlayerRow(
                    vehicleId, reader.GetInt64(19), intOrNull(reader, 20), name,
                    stringOrNull(reader, 2), stringOrNull(reader, 3), intOrNull(reader, 4) ?? 0,
                    vehicle(reader, 5), intOrNull(reader, 10) ?? 0, intOrNull(reader, 11) ?? 0,
                    intOrNull(reader, 12) ?? 0, intOrNull(reader, 13) ?? 0, intOrNull(reader, 14) ?? 0,
                    intOrNull(reader, 15) ?? 0, intOrNull(reader, 16) ?? 0, intOrNull(reader, 17) ?? 0,
                    intOrNull(reader, 18) == 1, recorderName is not null && name == recorderName,
                    (IReadOnlyList<AchievementInfo>?)achievements.GetValueOrDefault(vehicleId) ?? Array.Empty<AchievementInfo>())
                {
                    Extras = new PlayerBattleExtras(
                        intOrNull(reader, 21) ?? 0, intOrNull(reader, 22) ?? 0, intOrNull(reader, 23) ?? 0,
                        intOrNull(reader, 24) ?? 0, intOrNull(reader, 25) ?? 0, intOrNull(reader, 26) ?? 0,
                        intOrNull(reader, 27) ?? 0, intOrNull(reader, 28) ?? 0, intOrNull(reader, 29) ?? 0),
                    Tanks = crewTanks.GetValueOrDefault(vehicleId)is { } tanks
                        ? tanks.OrderByDescending(t => t.Vehicle is not null && t.Vehicle.Tag == stringOrNull(reader, 5))
                            .ThenByDescending(t => t.LifeTime).ToList()
                        : Array.Empty<PlayerTank>()
                });
            }
        }

        // The recorder's stored JSON is deserialized through the source-generated context. A NULL
        // column yields null stats, and missions() then returns an empty list.
        var stats = statsJson is null
            ? null
            : JsonSerializer.Deserialize(statsJson, ReplayJsonContext.Default.RecorderStats);

        // The recorder team comes from the flagged player and defaults to 1 when no player name
        // matches.
        return new BattleDetails(replayId, arenaId, map, mapName, dateTime, duration, winner, finishReason,
            players.FirstOrDefault(p => p.IsRecorder)?.Team ?? 1,
            mode, recorderName, mastery(connection, masteryLevel), stats, server, version, players,
            missions(connection, stats));
    }

    /// <summary>
    /// Standalone mastery lookup that opens its own connection for one query.
    /// </summary>
    public AchievementInfo? GetMastery(int level) { using var connection = open(); return mastery(connection, level); }

    /// <summary>
    /// Loads mission definitions referenced by the recorder's active mission ids or by the keys in
    /// its mission progress.
    /// </summary>
    private static List<MissionInfo> missions(SqliteConnection connection, RecorderStats? stats)
    {
        var result = new List<MissionInfo>();
        // Without stats or with both lists empty no query runs.
        if (stats is null || (stats.ActiveMissions.Count == 0 && stats.MissionProgress.Count == 0)) return result;
        using var command = connection.CreateCommand();
        // Ids are numbers formatted with the invariant culture and written straight into the SQL.
        // Keys are strings and are bound as parameters instead.
        var ids = string.Join(",", stats.ActiveMissions.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        var keys = stats.MissionProgress.Select(p => p.MissionKey).Distinct().ToList();
        // Example: keys ["a","b"] give parameters $k0 and $k1, and ids [5,7] give "5,7", so the
        // filter reads id IN (5,7) OR key IN ($k0,$k1).
        var keyParameters = keys.Select((_, index) => $"$k{index}").ToList();
        for (var index = 0; index < keys.Count; index++) command.Parameters.AddWithValue(keyParameters[index], keys[index]);
        // An empty list becomes IN (NULL), which matches no row, so the query stays valid and the
        // other condition alone decides.
        command.CommandText = $"""
            SELECT id, key, name, campaign, operation, category, description, battles_goal, unique_vehicles
            FROM mission_def
            WHERE id IN ({(ids.Length > 0 ? ids : "NULL")}) OR key IN ({(keyParameters.Count > 0 ? string.Join(",", keyParameters) : "NULL")})
            ORDER BY campaign, operation, id
            """;
        using var reader = command.ExecuteReader();
        // Campaign and operation default to 0, description to an empty string, and unique_vehicles
        // is true only for the value 1.
        while (reader.Read())
            result.Add(new MissionInfo(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), intOrNull(reader, 3) ?? 0, intOrNull(reader, 4) ?? 0, stringOrNull(reader, 5), stringOrNull(reader, 6) ?? "", intOrNull(reader, 7), intOrNull(reader, 8) == 1));
        return result;
    }

    /// <summary>
    /// Returns null for a level of 0 or below without querying. Otherwise the achievement id comes
    /// from GameDataReader.MasteryId, and null is returned when no definition exists.
    /// </summary>
    private static AchievementInfo? mastery(SqliteConnection connection, int level)
    {
        if (level <= 0) return null;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, title, description, icon_path FROM achievement_def WHERE id = $id";
        command.Parameters.AddWithValue("$id", GameDataReader.MasteryId(level));
        using var reader = command.ExecuteReader();
        return reader.Read() ? new AchievementInfo(reader.GetInt32(0), reader.GetString(1), stringOrNull(reader, 2), stringOrNull(reader, 3)) : null;
    }

    /// <summary>
    /// Builds a SQL expression that removes a trailing "_7x7" (four characters) so such vehicles
    /// match their catalogue entry. The underscore is escaped because it is a LIKE wildcard.
    /// Example: "abc_7x7" becomes "abc", while "abc" stays unchanged.
    /// </summary>
    private static string baseTag(string column) =>
        $"(CASE WHEN {column} LIKE '%\\_7x7' ESCAPE '\\' THEN substr({column}, 1, length({column}) - 4) ELSE {column} END)";

    /// <summary>
    /// Reads tag, name, short name, tier and class from five consecutive columns starting at start.
    /// It returns null for a missing or empty tag.
    /// </summary>
    private static VehicleInfo? vehicle(SqliteDataReader reader, int start)
    {
        var tag = stringOrNull(reader, start);
        if (string.IsNullOrEmpty(tag))
            return null;
        // Name falls back to the prettified tag, and short name falls back to name, then the
        // prettified tag.
        var pretty = VehicleNames.Pretty(tag);
        return new VehicleInfo(
            tag,
            stringOrNull(reader, start + 1) ?? pretty,
            stringOrNull(reader, start + 2) ?? stringOrNull(reader, start + 1) ?? pretty,
            intOrNull(reader, start + 3),
            stringOrNull(reader, start + 4));
    }

    /// <summary>
    /// Number of replay files per status, most frequent first.
    /// </summary>
    public TableResult GetStatusCounts() =>
        Table(["Status", "Anzahl"], "SELECT status, COUNT(*) FROM replay_file GROUP BY status ORDER BY 2 DESC");

    /// <summary>
    /// Replay count per map title, excluding error replays.
    /// </summary>
    public TableResult GetMapCounts() =>
        Table(["Map", "Replays"], "SELECT COALESCE(map_display_name, map_name), COUNT(*)\n" +
            "FROM replay_file WHERE status <> 'error'\nGROUP BY 1 ORDER BY 2 DESC");

    /// <summary>
    /// SQLite comparisons yield 0 or 1, so SUM counts matches. A winner team of 0 counts as a draw,
    /// consistent with outcome(). Example: 6 wins in 10 battles gives "60.0 %". Only replays with a
    /// battle row count.
    /// </summary>
    public TableResult GetRecorderWinRates() =>
        Table(["Spieler", "Gefechte", "Siege", "Unentsch.", "Siegquote"], """
            SELECT r.recorder_name, COUNT(*),
                   SUM(b.winner_team = r.recorder_team),
                   SUM(b.winner_team = 0),
                   printf('%.1f %%', 100.0 * SUM(b.winner_team = r.recorder_team) / COUNT(*))
            FROM replay_file r JOIN battle b ON b.arena_unique_id = r.arena_unique_id
            GROUP BY r.recorder_name ORDER BY 2 DESC
            """);

    /// <summary>
    /// Groups by the raw vehicle type, so a "_7x7" variant forms its own row. Averages are
    /// truncated to integers. limit is an int, so only digits are written into the SQL.
    /// </summary>
    public TableResult GetTopRecorderVehicles(int limit = 15) =>
        Table(["Panzer", "Gefechte", "Ø Schaden", "Ø XP", "Siegquote"], $"""
            SELECT p.vehicle_type, COUNT(*),
                   CAST(AVG(p.damage_dealt) AS INTEGER),
                   CAST(AVG(p.xp) AS INTEGER),
                   printf('%.1f %%', 100.0 * SUM(b.winner_team = p.team) / COUNT(*))
            FROM replay_file r
            JOIN battle b ON b.arena_unique_id = r.arena_unique_id
            JOIN battle_player p ON p.arena_unique_id = r.arena_unique_id AND p.name = r.recorder_name
            GROUP BY p.vehicle_type ORDER BY 2 DESC LIMIT {limit}
            """);

    /// <summary>
    /// Runs an arbitrary query and turns every non-null cell into an invariant-culture string.
    /// headers are passed through unchanged and are not checked against the column count.
    /// </summary>
    private TableResult Table(string[] headers, string sql)
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string?[]>();
        while (reader.Read())
        {
            var row = new string?[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
                row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
            rows.Add(row);
        }
        return new TableResult(headers, rows);
    }

    /// <summary>
    /// The final literal in COALESCE means the scalar is never NULL, which makes the cast and
    /// null-forgiving operator hold.
    /// </summary>
    public string GetRandomBattleTitle()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COALESCE(
                (SELECT title FROM bonus_type_def WHERE bonus_type = 1),
                (SELECT title FROM battle_type_def WHERE gui_type = 1),
                'Modus 1')
            """;
        return (string)command.ExecuteScalar()!;
    }

    public List<ArmorVehicleInfo> GetArmorVehicles()
    {
        using var connection = open();
        using var command = connection.CreateCommand();
        // Lists every catalogue vehicle, including those with no replays, because COUNT(r.id)
        // gives 0 for unmatched rows. Matching uses the exact recorder_vehicle tag, without suffix
        // stripping. Most-recorded vehicles come first, then higher tiers, then name.
        command.CommandText = """
            SELECT v.tag, v.name, v.nation, v.tier, v.vehicle_class, COUNT(r.id), v.short_name
            FROM vehicle_def v
            LEFT JOIN replay_file r ON r.recorder_vehicle = v.tag
            GROUP BY v.tag
            ORDER BY COUNT(r.id) DESC, v.tier DESC, v.name
            """;
        var used = new List<ArmorVehicleInfo>();
        using var reader = command.ExecuteReader();
        // Name falls back to the tag, nation to an empty string and tier to 0.
        while (reader.Read())
            used.Add(new ArmorVehicleInfo(reader.GetString(0),
                reader.IsDBNull(1) ? reader.GetString(0) : reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        return used;
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Unknown when either team is missing, draw when winner team is 0, otherwise victory on a team
    /// match. Example: winner 2 and recorder 1 give Defeat.
    /// </summary>
    private static BattleOutcome outcome(int? winnerTeam, int? recorderTeam)
    {
        if (winnerTeam is null || recorderTeam is null) return BattleOutcome.Unknown;
        if (winnerTeam == 0) return BattleOutcome.Draw;
        return winnerTeam == recorderTeam ? BattleOutcome.Victory : BattleOutcome.Defeat;
    }

    private static string? stringOrNull(SqliteDataReader reader, int i) =>
        reader.IsDBNull(i) ? null : reader.GetString(i);

    /// <summary>
    /// Reads the column as a 32-bit integer, so every numeric column mapped through it must fit
    /// that range.
    /// </summary>
    private static int? intOrNull(SqliteDataReader reader, int i) =>
        reader.IsDBNull(i) ? null : reader.GetInt32(i);
}
