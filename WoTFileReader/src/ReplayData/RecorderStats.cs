/*
 * Turns one player's battle-results JSON object into a RecorderStats, can fold several such
 * per-tank entries into one combined entry, and separately collects mission and operation-point
 * progress. FromJson reads every counter through num, so absent or non-numeric values become 0,
 * and it turns the "details" object into one EnemyInteraction per parsed key. Combine sums
 * counters, takes the maximum of factors and marks, and groups interactions by vehicle and index
 * before handing each group to EnemyInteraction.Merge. ReadAvatar only appends to the mission
 * lists, so a second call on the same instance adds the entries again, and a combined entry only
 * gets mission data if ReadAvatar runs on it after Combine.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WoTFileReader.ReplayData;

/// <summary>
/// Stats of the local player, as they were recorded in the replay's battle results block.
/// </summary>
public class RecorderStats
{
    public int TypeCompDescr { get; set; }
    public int TankIndex { get; set; }
    public int DeathCount { get; set; }
    public bool IsPremium { get; set; }

    // Economy
    public int Credits { get; set; }
    public int OriginalCredits { get; set; }
    /// <summary>
    /// BattleCredits subtracts this from Credits, so a row with 5000 credits and 800 event credits
    /// reports 4200 battle credits.
    /// </summary>
    public int EventCredits { get; set; }
    /// <summary>
    /// Read from "autoRepairCost" as a plain number, unlike the ammunition and consumable costs,
    /// which are array elements.
    /// </summary>
    public int RepairCost { get; set; }
    public int AmmoCost { get; set; }
    /// <summary>
    /// Element 1 of the "autoLoadCost" array, while AmmoCost is element 0; NetCredits subtracts
    /// only the element-0 costs, so the gold parts never reduce it.
    /// </summary>
    public int AmmoCostGold { get; set; }
    public int ConsumablesCost { get; set; }
    public int ConsumablesCostGold { get; set; }
    public int BoostersCost { get; set; }
    public int PiggyBank { get; set; }
    public int Crystal { get; set; }
    /// <summary>
    /// Kept as the raw integer from the results with no scaling; Combine takes the largest value
    /// across tanks rather than a sum, as it does for the XP factors.
    /// </summary>
    public int PremiumCreditsFactor100 { get; set; }

    /// <summary>Credits left after repair, ammunition, consumables and boosters.</summary>
    public int NetCredits => Credits - RepairCost - AmmoCost - ConsumablesCost - BoostersCost;

    /// <summary>Credits without the event credits.</summary>
    public int BattleCredits => Credits - EventCredits;

    // Experience
    public int Xp { get; set; }
    public int OriginalXp { get; set; }
    public int FreeXp { get; set; }
    public int DailyXpFactor10 { get; set; }
    public int PremiumXpFactor100 { get; set; }

    // Combat
    public int Shots { get; set; }
    public int DirectHits { get; set; }
    public int Piercings { get; set; }
    public int ExplosionHits { get; set; }
    public int DamageDealt { get; set; }
    public int SniperDamageDealt { get; set; }
    public int DirectHitsReceived { get; set; }
    public int PiercingsReceived { get; set; }
    public int NoDamageDirectHitsReceived { get; set; }
    public int ExplosionHitsReceived { get; set; }
    public int DamageBlocked { get; set; }
    public int DamageReceived { get; set; }
    public int PotentialDamageReceived { get; set; }
    public int TeamDamageDealt { get; set; }
    public int TeamKills { get; set; }
    public int Damaged { get; set; }
    public int Kills { get; set; }
    public int Spotted { get; set; }
    public int AssistRadio { get; set; }
    public int AssistTrack { get; set; }
    public int AssistStun { get; set; }
    public int CapturePoints { get; set; }
    public int DroppedCapturePoints { get; set; }
    public int Mileage { get; set; }
    /// <summary>
    /// Summed in Combine, so the combined value is the total time over all tanks, not the longest
    /// single life.
    /// </summary>
    public int LifeTime { get; set; }
    /// <summary>-1 when the battle results carry no death reason.</summary>
    public int DeathReason { get; set; } = -1;

    // Mastery
    public int MarkOfMastery { get; set; }
    public int MarksOnGun { get; set; }

    /// <summary>The per-tank stats a combined entry was built from.</summary>
    public List<RecorderStats> PerTank { get; set; } = new();

    /// <summary>Per-enemy breakdown from the battle results.</summary>
    public List<EnemyInteraction> Interactions { get; set; } = new();

    // Mission progress from the avatar block.
    public List<int> ActiveMissions { get; set; } = new();
    /// <summary>
    /// Left empty by FromJson and Combine; only ReadAvatar fills these lists.
    /// </summary>
    public List<MissionProgress> MissionProgress { get; set; } = new();
    public List<OperationPoints> OperationPoints { get; set; } = new();

    /// <summary>Reads the avatar block: per-mission battle and completion counters before and
    /// after the battle, plus the operation point tokens.</summary>
    public void ReadAvatar(JsonElement avatar)
    {
        // A missing or non-object "questsProgress" only skips the mission part; the token part
        // below still runs.
        if (avatar.TryGetProperty("questsProgress", out var progress) && progress.ValueKind == JsonValueKind.Object)
            foreach (var entry in progress.EnumerateObject())
            {
                string name = entry.Name;
                // For a key such as "pm2_main" main is true and the key is kept, while a key
                // ending in "_add" is kept with main false; anything with another suffix is
                // skipped.
                bool main = name.EndsWith("_main", StringComparison.Ordinal);
                if (!(main || name.EndsWith("_add", StringComparison.Ordinal))) continue;
                // Both prefix checks are ordinal and case-sensitive, so a key must end in "_main"
                // or "_add" and also start with "pm" or "regular".
                if (!name.StartsWith("pm", StringComparison.Ordinal)
                 && !name.StartsWith("regular", StringComparison.Ordinal)) continue;
                // Positions 1 and 2 are read as the before and after states, so shorter arrays are
                // skipped; position 0 is not used.
                if (entry.Value.ValueKind != JsonValueKind.Array || entry.Value.GetArrayLength() < 3) continue;

                var before = entry.Value[1]; var after = entry.Value[2];
                MissionProgress.Add(new MissionProgress
                {
                    MissionKey = name[..name.LastIndexOf('_')],
                    IsMain = main,
                    BattlesBefore = num(before, "battlesCount"),
                    BattlesAfter = num(after, "battlesCount"),
                    CompletedBefore = num(before, "bonusCount"),
                    CompletedAfter = num(after, "bonusCount"),
                });
            }

        if (avatar.TryGetProperty("questTokensCount", out var tokens) && tokens.ValueKind == JsonValueKind.Object)
            foreach (var entry in tokens.EnumerateObject())
            {
                // Only names that start with "pm" and end with ":points" count; the whole name,
                // prefix and suffix included, is stored as Token.
                if (!entry.Name.StartsWith("pm", StringComparison.Ordinal)
                 || !entry.Name.EndsWith(":points", StringComparison.Ordinal)) continue;
                OperationPoints.Add(new OperationPoints
                {
                    Token = entry.Name,
                    Diff = num(entry.Value, "diff"),
                    Total = num(entry.Value, "total"),
                });
            }
    }

    /// <summary>
    /// Reads one per-tank entry without side effects; a missing key gives 0 for counters, false for
    /// IsPremium and -1 for DeathReason.
    /// </summary>
    public static RecorderStats FromJson(JsonElement p)
    {
        var s = new RecorderStats
        {
            TypeCompDescr = num(p, "typeCompDescr"),
            TankIndex = num(p, "index"),
            DeathCount = num(p, "deathCount"),
            IsPremium = p.TryGetProperty("isPremium", out var prem) && prem.ValueKind == JsonValueKind.True,
            Credits = num(p, "credits"),
            OriginalCredits = num(p, "originalCredits"),
            EventCredits = num(p, "eventCredits"),
            RepairCost = num(p, "autoRepairCost"),
            AmmoCost = num(p, "autoLoadCost", 0),
            AmmoCostGold = num(p, "autoLoadCost", 1),
            ConsumablesCost = num(p, "autoEquipCost", 0),
            ConsumablesCostGold = num(p, "autoEquipCost", 1),
            BoostersCost = num(p, "autoEquipBoostersCost", 0),
            PiggyBank = num(p, "piggyBank"),
            Crystal = num(p, "crystal"),
            PremiumCreditsFactor100 = num(p, "appliedPremiumCreditsFactor100"),
            Xp = num(p, "xp"),
            OriginalXp = num(p, "originalXP"),
            FreeXp = num(p, "freeXP"),
            DailyXpFactor10 = num(p, "dailyXPFactor10"),
            PremiumXpFactor100 = num(p, "appliedPremiumXPFactor100"),
            Shots = num(p, "shots"),
            DirectHits = num(p, "directEnemyHits"),
            Piercings = num(p, "piercings"),
            ExplosionHits = num(p, "explosionHits"),
            DamageDealt = num(p, "damageDealt"),
            SniperDamageDealt = num(p, "sniperDamageDealt"),
            DirectHitsReceived = num(p, "directHitsReceived"),
            PiercingsReceived = num(p, "piercingsReceived"),
            NoDamageDirectHitsReceived = num(p, "noDamageDirectHitsReceived"),
            ExplosionHitsReceived = num(p, "explosionHitsReceived"),
            DamageBlocked = num(p, "damageBlockedByArmor"),
            DamageReceived = num(p, "damageReceived"),
            PotentialDamageReceived = num(p, "potentialDamageReceived"),
            TeamDamageDealt = num(p, "tdamageDealt"),
            TeamKills = num(p, "tkills"),
            Damaged = num(p, "damaged"),
            Kills = num(p, "kills"),
            Spotted = num(p, "spotted"),
            AssistRadio = num(p, "damageAssistedRadio"),
            AssistTrack = num(p, "damageAssistedTrack"),
            AssistStun = num(p, "damageAssistedStun"),
            CapturePoints = num(p, "capturePoints"),
            DroppedCapturePoints = num(p, "droppedCapturePoints"),
            Mileage = num(p, "mileage"),
            LifeTime = num(p, "lifeTime"),
            DeathReason = p.TryGetProperty("deathReason", out _) ? num(p, "deathReason") : -1,
            MarkOfMastery = num(p, "markOfMastery"),
            MarksOnGun = num(p, "marksOnGun"),
        };

        // Without an object-valued "details" the entry keeps an empty Interactions list.
        if (p.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object)
            foreach (var entry in details.EnumerateObject())
            {
                // Key looks like "(vehicleId, index)".
                var parts = entry.Name.Trim('(', ')').Split(',');
                // Trim strips only the outer parentheses, so "(123, 4)" becomes "123, 4" and
                // splits into "123" and " 4", giving vehicle 123; a first part that is not an
                // integer drops the entry.
                if (!long.TryParse(parts[0].Trim(), out var vehicleId)) continue;
                // Only object values carry interaction counters; others are skipped even when the
                // key parsed.
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                var d = entry.Value;
                // A key with no second part, or one that does not parse, gets enemy index 0;
                // Spotted and Rammed become true for any positive count, and Crits for any nonzero
                // integer.
                s.Interactions.Add(new EnemyInteraction
                {
                    VehicleId = vehicleId,
                    EnemyTankIndex = parts.Length > 1 && int.TryParse(parts[1].Trim(), out var idx) ? idx : 0,
                    Spotted = num(d, "spotted") > 0,
                    DamageDealt = num(d, "damageDealt"),
                    DirectHits = num(d, "directHits"),
                    Piercings = num(d, "piercings"),
                    Crits = d.TryGetProperty("crits", out var cr) && cr.TryGetInt64(out var crits) && crits != 0,
                    Fire = num(d, "fire"),
                    Kills = num(d, "targetKills"),
                    AssistTrack = num(d, "damageAssistedTrack"),
                    AssistRadio = num(d, "damageAssistedRadio"),
                    AssistStun = num(d, "damageAssistedStun"),
                    DamageReceived = num(d, "damageReceived"),
                    DamageBlocked = num(d, "damageBlockedByArmor"),
                    Rammed = num(d, "damageRamming") > 0,
                });
            }

        return s;
    }

    /// <summary>Aggregates the per-tank stats of a battle: counters are summed, factors and
    /// marks take the maximum; the death reason is the last tank's unless any tank has none.</summary>
    public static RecorderStats Combine(IReadOnlyList<RecorderStats> tanks)
    {
        // The list must hold at least one tank: Max and tanks[^1] fail on an empty list, while Sum
        // would give 0; Enumerable.Sum over ints is checked and throws on overflow.
        int Sum(Func<RecorderStats, int> f) => tanks.Sum(f);
        // Worked death-reason case: tanks with reasons 3 then 5 give 5, while -1 then 5 give -1,
        // because any tank with no reason makes the combined reason -1.
        int Max(Func<RecorderStats, int> f) => tanks.Max(f);

        // TypeCompDescr, TankIndex and the mission lists are not carried over and stay at their
        // defaults on the combined entry.
        // The Interactions grouping keeps the order in which each (VehicleId, EnemyTankIndex)
        // pair first appears across the tanks.
        return new RecorderStats
        {
            PerTank = tanks.ToList(),
            DeathCount = Sum(t => t.DeathCount),
            IsPremium = tanks.Any(t => t.IsPremium),
            Credits = Sum(t => t.Credits),
            OriginalCredits = Sum(t => t.OriginalCredits),
            EventCredits = Sum(t => t.EventCredits),
            RepairCost = Sum(t => t.RepairCost),
            AmmoCost = Sum(t => t.AmmoCost),
            AmmoCostGold = Sum(t => t.AmmoCostGold),
            ConsumablesCost = Sum(t => t.ConsumablesCost),
            ConsumablesCostGold = Sum(t => t.ConsumablesCostGold),
            BoostersCost = Sum(t => t.BoostersCost),
            PiggyBank = Sum(t => t.PiggyBank),
            Crystal = Sum(t => t.Crystal),
            PremiumCreditsFactor100 = Max(t => t.PremiumCreditsFactor100),
            Xp = Sum(t => t.Xp),
            OriginalXp = Sum(t => t.OriginalXp),
            FreeXp = Sum(t => t.FreeXp),
            DailyXpFactor10 = Max(t => t.DailyXpFactor10),
            PremiumXpFactor100 = Max(t => t.PremiumXpFactor100),
            Shots = Sum(t => t.Shots),
            DirectHits = Sum(t => t.DirectHits),
            Piercings = Sum(t => t.Piercings),
            ExplosionHits = Sum(t => t.ExplosionHits),
            DamageDealt = Sum(t => t.DamageDealt),
            SniperDamageDealt = Sum(t => t.SniperDamageDealt),
            DirectHitsReceived = Sum(t => t.DirectHitsReceived),
            PiercingsReceived = Sum(t => t.PiercingsReceived),
            NoDamageDirectHitsReceived = Sum(t => t.NoDamageDirectHitsReceived),
            ExplosionHitsReceived = Sum(t => t.ExplosionHitsReceived),
            DamageBlocked = Sum(t => t.DamageBlocked),
            DamageReceived = Sum(t => t.DamageReceived),
            PotentialDamageReceived = Sum(t => t.PotentialDamageReceived),
            TeamDamageDealt = Sum(t => t.TeamDamageDealt),
            TeamKills = Sum(t => t.TeamKills),
            Damaged = Sum(t => t.Damaged),
            Kills = Sum(t => t.Kills),
            Spotted = Sum(t => t.Spotted),
            AssistRadio = Sum(t => t.AssistRadio),
            AssistTrack = Sum(t => t.AssistTrack),
            AssistStun = Sum(t => t.AssistStun),
            CapturePoints = Sum(t => t.CapturePoints),
            DroppedCapturePoints = Sum(t => t.DroppedCapturePoints),
            Mileage = Sum(t => t.Mileage),
            LifeTime = Sum(t => t.LifeTime),
            DeathReason = tanks.Any(t => t.DeathReason == -1) ? -1 : tanks[^1].DeathReason,
            MarkOfMastery = Max(t => t.MarkOfMastery),
            MarksOnGun = Max(t => t.MarksOnGun),
            // A player hit by several of your tanks shows once per tank; fold those entries
            // together so the per-battle view stays one row per vehicle.
            Interactions = tanks.SelectMany(t => t.Interactions)
                                .GroupBy(i => (i.VehicleId, i.EnemyTankIndex))
                                .Select(g => EnemyInteraction.Merge(g.ToList()))
                                .ToList(),
        };
    }

    /// <summary>Integer value at a key, or at an index of an array value; missing or
    /// non-numeric values read as 0.</summary>
    private static int num(JsonElement obj, string name, int index = -1)
    {
        // The object's own property lookup comes first; a missing name returns 0 before any index
        // is considered.
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (index >= 0)
        {
            // With an index the value must be an array long enough: for "autoLoadCost": [120, 5],
            // index 1 gives 5 and index 2 gives 0.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() <= index) return 0;
            v = v[index];
        }
        if (v.ValueKind != JsonValueKind.Number) return 0;
        // Numbers that are not whole or do not fit an int go through GetDouble and a cast, which
        // drops the fraction, so 12.7 reads as 12.
        return v.TryGetInt32(out var i) ? i : (int)v.GetDouble();
    }
}

/// <summary>Progress of one mission before and after the battle.</summary>
public class MissionProgress
{
    /// <summary>
    /// The part of the quest key before its last underscore, so the "_main" and "_add" entries of
    /// one mission share a key and differ in IsMain.
    /// </summary>
    public string MissionKey { get; set; } = "";
    public bool IsMain { get; set; }
    public int BattlesBefore { get; set; }
    public int BattlesAfter { get; set; }
    public int CompletedBefore { get; set; }
    public int CompletedAfter { get; set; }
    /// <summary>
    /// True when the completion count rose during the battle, for example from 2 to 3; it is
    /// derived, so it is left out of JSON serialization.
    /// </summary>
    [JsonIgnore] public bool CompletedNow => CompletedAfter > CompletedBefore;
}

/// <summary>Per-operation point counter reported with the quest progress.</summary>
public class OperationPoints
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Read from the token's "diff" field, with Total from "total"; either missing gives 0.
    /// </summary>
    public int Diff { get; set; }
    public int Total { get; set; }
}

/// <summary>How you and one enemy tank interacted.</summary>
public class EnemyInteraction
{
    /// <summary>
    /// Taken from the first number in the details key; together with EnemyTankIndex it forms the
    /// grouping key in Combine.
    /// </summary>
    public long VehicleId { get; set; }
    public int EnemyTankIndex { get; set; }
    public bool Spotted { get; set; }
    public int DamageDealt { get; set; }
    public int DirectHits { get; set; }
    public int Piercings { get; set; }
    public bool Crits { get; set; }
    public int Fire { get; set; }
    public int Kills { get; set; }
    public int AssistTrack { get; set; }
    public int AssistRadio { get; set; }
    public int AssistStun { get; set; }
    public int DamageReceived { get; set; }
    public int DamageBlocked { get; set; }
    public bool Rammed { get; set; }
    /// <summary>
    /// Sum of the three assist kinds, left out of serialization because it is derived.
    /// </summary>
    [JsonIgnore] public int Assist => AssistTrack + AssistRadio + AssistStun;

    /// <summary>
    /// False only when every counter is zero and every flag is false, so a row that only records
    /// spotting or ramming still counts as activity.
    /// </summary>
    [JsonIgnore]
    public bool HasActivity => Spotted || Crits || Rammed || Fire > 0 || Kills > 0 || DirectHits > 0
                            || Piercings > 0 || DamageDealt > 0 || DamageReceived > 0
                            || DamageBlocked > 0 || Assist > 0;

    /// <summary>Several of your tanks can hit the same player; sum their rows.</summary>
    public static EnemyInteraction Merge(IReadOnlyList<EnemyInteraction> entries) => new()
    {
        VehicleId = entries[0].VehicleId,
        EnemyTankIndex = entries[0].EnemyTankIndex,
        Spotted = entries.Any(e => e.Spotted),
        DamageDealt = entries.Sum(e => e.DamageDealt),
        DirectHits = entries.Sum(e => e.DirectHits),
        Piercings = entries.Sum(e => e.Piercings),
        Crits = entries.Any(e => e.Crits),
        Fire = entries.Sum(e => e.Fire),
        Kills = entries.Sum(e => e.Kills),
        AssistTrack = entries.Sum(e => e.AssistTrack),
        AssistRadio = entries.Sum(e => e.AssistRadio),
        AssistStun = entries.Sum(e => e.AssistStun),
        DamageReceived = entries.Sum(e => e.DamageReceived),
        DamageBlocked = entries.Sum(e => e.DamageBlocked),
        Rammed = entries.Any(e => e.Rammed),
    };
}
