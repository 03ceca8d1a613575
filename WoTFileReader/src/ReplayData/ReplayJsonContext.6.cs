/*
 * Holds the shared serializer options and the pre-encoded JSON property names for a
 * System.Text.Json source-generated context. A private options template sets lenient reading:
 * quoted numbers are accepted, and property names match regardless of case. The public Default
 * instance is built from a copy of that template. Each PropName_ field caches the escaped UTF-8
 * form of one JSON property name, so a writer can pass it to Utf8JsonWriter.WritePropertyName
 * without encoding the text again on every call. Every field here is static and readonly, and each
 * one is set once during type initialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WoTFileReader.ReplayData
{
    internal partial class ReplayJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Template for the Default context. AllowReadingFromString lets a numeric member accept
        /// either 420 or "420" on read, and both yield 420. Writing is unaffected, so numbers are
        /// still emitted as bare JSON numbers. PropertyNameCaseInsensitive also acts only on read:
        /// an incoming "Kills" or "KILLS" matches a member named kills. Output always uses the
        /// exact casing of the encoded names below.
        /// </summary>
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions
        {
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The copy constructor gives the context its own options instance, so s_defaultOptions
        /// stays a plain template that is not tied to this context. Static initializers in one file
        /// run in text order. Because this initializer reads s_defaultOptions, that field must stay
        /// declared above it. Moved below, the copy would be made from a null reference during type
        /// initialization.
        /// </summary>
        public static ReplayJsonContext Default { get; } = new ReplayJsonContext(new JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// JsonEncodedText.Encode escapes the string once, when the type initializes. Writing with
        /// the cached value then costs no escaping work. The string passed to Encode is the literal
        /// key that appears in the output, so its spelling and casing must match the JSON exactly.
        /// </summary>
        private static readonly JsonEncodedText PropName_winnerTeam = JsonEncodedText.Encode("winnerTeam");
        private static readonly JsonEncodedText PropName_duration = JsonEncodedText.Encode("duration");
        private static readonly JsonEncodedText PropName_finishReason = JsonEncodedText.Encode("finishReason");
        private static readonly JsonEncodedText PropName_bonusType = JsonEncodedText.Encode("bonusType");
        private static readonly JsonEncodedText PropName_guiType = JsonEncodedText.Encode("guiType");
        private static readonly JsonEncodedText PropName_arenaTypeID = JsonEncodedText.Encode("arenaTypeID");
        private static readonly JsonEncodedText PropName_arenaCreateTime = JsonEncodedText.Encode("arenaCreateTime");
        /// <summary>
        /// Short camelCase keys such as name and team are encoded the same way as the longer ones.
        /// The field suffix always repeats the encoded text verbatim, so a maintainer can find the
        /// field for a key by its name.
        /// </summary>
        private static readonly JsonEncodedText PropName_realName = JsonEncodedText.Encode("realName");
        private static readonly JsonEncodedText PropName_name = JsonEncodedText.Encode("name");
        private static readonly JsonEncodedText PropName_clanAbbrev = JsonEncodedText.Encode("clanAbbrev");
        private static readonly JsonEncodedText PropName_team = JsonEncodedText.Encode("team");
        /// <summary>
        /// arenaUniqueID sits apart from the arena keys above, but it is encoded identically. The
        /// order of these fields does not affect output, because each write names its field
        /// directly.
        /// </summary>
        private static readonly JsonEncodedText PropName_arenaUniqueID = JsonEncodedText.Encode("arenaUniqueID");
        /// <summary>
        /// These four keys are encoded like any other name. Their position in the output is set by
        /// whatever write sequence uses them, not by anything in this list.
        /// </summary>
        private static readonly JsonEncodedText PropName_common = JsonEncodedText.Encode("common");
        private static readonly JsonEncodedText PropName_players = JsonEncodedText.Encode("players");
        private static readonly JsonEncodedText PropName_vehicles = JsonEncodedText.Encode("vehicles");
        private static readonly JsonEncodedText PropName_personal = JsonEncodedText.Encode("personal");
        /// <summary>
        /// From here the keys switch to PascalCase. Several repeat a camelCase key further down
        /// with different casing: DamageDealt and damageDealt, Kills and kills, Spotted and
        /// spotted. Reading ignores case, but writing is case-exact, so each casing needs its own
        /// encoded value to round-trip as written.
        /// </summary>
        private static readonly JsonEncodedText PropName_VehicleId = JsonEncodedText.Encode("VehicleId");
        private static readonly JsonEncodedText PropName_EnemyTankIndex = JsonEncodedText.Encode("EnemyTankIndex");
        private static readonly JsonEncodedText PropName_Spotted = JsonEncodedText.Encode("Spotted");
        private static readonly JsonEncodedText PropName_DamageDealt = JsonEncodedText.Encode("DamageDealt");
        private static readonly JsonEncodedText PropName_DirectHits = JsonEncodedText.Encode("DirectHits");
        private static readonly JsonEncodedText PropName_Piercings = JsonEncodedText.Encode("Piercings");
        private static readonly JsonEncodedText PropName_Crits = JsonEncodedText.Encode("Crits");
        private static readonly JsonEncodedText PropName_Fire = JsonEncodedText.Encode("Fire");
        private static readonly JsonEncodedText PropName_Kills = JsonEncodedText.Encode("Kills");
        private static readonly JsonEncodedText PropName_AssistTrack = JsonEncodedText.Encode("AssistTrack");
        private static readonly JsonEncodedText PropName_AssistRadio = JsonEncodedText.Encode("AssistRadio");
        private static readonly JsonEncodedText PropName_AssistStun = JsonEncodedText.Encode("AssistStun");
        private static readonly JsonEncodedText PropName_DamageReceived = JsonEncodedText.Encode("DamageReceived");
        private static readonly JsonEncodedText PropName_DamageBlocked = JsonEncodedText.Encode("DamageBlocked");
        private static readonly JsonEncodedText PropName_Rammed = JsonEncodedText.Encode("Rammed");
        /// <summary>
        /// Mission-related keys are kept verbatim. An edit to any string here changes the written
        /// key. Reading would still match only if the new text differed from the old one by case
        /// alone, not by spelling.
        /// </summary>
        private static readonly JsonEncodedText PropName_MissionKey = JsonEncodedText.Encode("MissionKey");
        private static readonly JsonEncodedText PropName_IsMain = JsonEncodedText.Encode("IsMain");
        private static readonly JsonEncodedText PropName_BattlesBefore = JsonEncodedText.Encode("BattlesBefore");
        private static readonly JsonEncodedText PropName_BattlesAfter = JsonEncodedText.Encode("BattlesAfter");
        private static readonly JsonEncodedText PropName_CompletedBefore = JsonEncodedText.Encode("CompletedBefore");
        private static readonly JsonEncodedText PropName_CompletedAfter = JsonEncodedText.Encode("CompletedAfter");
        private static readonly JsonEncodedText PropName_Token = JsonEncodedText.Encode("Token");
        private static readonly JsonEncodedText PropName_Diff = JsonEncodedText.Encode("Diff");
        /// <summary>
        /// TypeCompDescr here and typeCompDescr at the camelCase block differ only in their first
        /// letter. They are two distinct JsonEncodedText values, and merging them would change
        /// which casing appears in the output.
        /// </summary>
        private static readonly JsonEncodedText PropName_Total = JsonEncodedText.Encode("Total");
        private static readonly JsonEncodedText PropName_TypeCompDescr = JsonEncodedText.Encode("TypeCompDescr");
        private static readonly JsonEncodedText PropName_TankIndex = JsonEncodedText.Encode("TankIndex");
        private static readonly JsonEncodedText PropName_DeathCount = JsonEncodedText.Encode("DeathCount");
        private static readonly JsonEncodedText PropName_PerTank = JsonEncodedText.Encode("PerTank");
        private static readonly JsonEncodedText PropName_IsPremium = JsonEncodedText.Encode("IsPremium");
        /// <summary>
        /// Keys with numeric suffixes, such as PremiumCreditsFactor100 further down, are encoded
        /// exactly as spelled. Nothing here parses or interprets the suffix; it is part of the key
        /// text.
        /// </summary>
        private static readonly JsonEncodedText PropName_Credits = JsonEncodedText.Encode("Credits");
        private static readonly JsonEncodedText PropName_OriginalCredits = JsonEncodedText.Encode("OriginalCredits");
        private static readonly JsonEncodedText PropName_EventCredits = JsonEncodedText.Encode("EventCredits");
        private static readonly JsonEncodedText PropName_RepairCost = JsonEncodedText.Encode("RepairCost");
        private static readonly JsonEncodedText PropName_AmmoCost = JsonEncodedText.Encode("AmmoCost");
        private static readonly JsonEncodedText PropName_AmmoCostGold = JsonEncodedText.Encode("AmmoCostGold");
        private static readonly JsonEncodedText PropName_ConsumablesCost = JsonEncodedText.Encode("ConsumablesCost");
        private static readonly JsonEncodedText PropName_ConsumablesCostGold = JsonEncodedText.Encode("ConsumablesCostGold");
        private static readonly JsonEncodedText PropName_BoostersCost = JsonEncodedText.Encode("BoostersCost");
        private static readonly JsonEncodedText PropName_PiggyBank = JsonEncodedText.Encode("PiggyBank");
        private static readonly JsonEncodedText PropName_Crystal = JsonEncodedText.Encode("Crystal");
        private static readonly JsonEncodedText PropName_PremiumCreditsFactor100 = JsonEncodedText.Encode("PremiumCreditsFactor100");
        private static readonly JsonEncodedText PropName_NetCredits = JsonEncodedText.Encode("NetCredits");
        private static readonly JsonEncodedText PropName_BattleCredits = JsonEncodedText.Encode("BattleCredits");
        /// <summary>
        /// Xp and xp at the camelCase block are another case-only pair. Only the casing written out
        /// distinguishes them, because the options above make them equal on read.
        /// </summary>
        private static readonly JsonEncodedText PropName_Xp = JsonEncodedText.Encode("Xp");
        private static readonly JsonEncodedText PropName_OriginalXp = JsonEncodedText.Encode("OriginalXp");
        private static readonly JsonEncodedText PropName_FreeXp = JsonEncodedText.Encode("FreeXp");
        private static readonly JsonEncodedText PropName_DailyXpFactor10 = JsonEncodedText.Encode("DailyXpFactor10");
        private static readonly JsonEncodedText PropName_PremiumXpFactor100 = JsonEncodedText.Encode("PremiumXpFactor100");
        /// <summary>
        /// This block continues the PascalCase set. Like every entry, each one is independent:
        /// adding or removing a key here touches no other field.
        /// </summary>
        private static readonly JsonEncodedText PropName_Shots = JsonEncodedText.Encode("Shots");
        private static readonly JsonEncodedText PropName_ExplosionHits = JsonEncodedText.Encode("ExplosionHits");
        private static readonly JsonEncodedText PropName_SniperDamageDealt = JsonEncodedText.Encode("SniperDamageDealt");
        private static readonly JsonEncodedText PropName_DirectHitsReceived = JsonEncodedText.Encode("DirectHitsReceived");
        private static readonly JsonEncodedText PropName_PiercingsReceived = JsonEncodedText.Encode("PiercingsReceived");
        private static readonly JsonEncodedText PropName_NoDamageDirectHitsReceived = JsonEncodedText.Encode("NoDamageDirectHitsReceived");
        private static readonly JsonEncodedText PropName_ExplosionHitsReceived = JsonEncodedText.Encode("ExplosionHitsReceived");
        private static readonly JsonEncodedText PropName_PotentialDamageReceived = JsonEncodedText.Encode("PotentialDamageReceived");
        private static readonly JsonEncodedText PropName_TeamDamageDealt = JsonEncodedText.Encode("TeamDamageDealt");
        private static readonly JsonEncodedText PropName_TeamKills = JsonEncodedText.Encode("TeamKills");
        private static readonly JsonEncodedText PropName_Damaged = JsonEncodedText.Encode("Damaged");
        private static readonly JsonEncodedText PropName_CapturePoints = JsonEncodedText.Encode("CapturePoints");
        private static readonly JsonEncodedText PropName_DroppedCapturePoints = JsonEncodedText.Encode("DroppedCapturePoints");
        private static readonly JsonEncodedText PropName_Mileage = JsonEncodedText.Encode("Mileage");
        private static readonly JsonEncodedText PropName_LifeTime = JsonEncodedText.Encode("LifeTime");
        /// <summary>
        /// DeathReason, and deathReason in the camelCase block, are a further case-only pair kept
        /// as separate encoded values.
        /// </summary>
        private static readonly JsonEncodedText PropName_DeathReason = JsonEncodedText.Encode("DeathReason");
        private static readonly JsonEncodedText PropName_MarkOfMastery = JsonEncodedText.Encode("MarkOfMastery");
        private static readonly JsonEncodedText PropName_MarksOnGun = JsonEncodedText.Encode("MarksOnGun");
        private static readonly JsonEncodedText PropName_Interactions = JsonEncodedText.Encode("Interactions");
        private static readonly JsonEncodedText PropName_ActiveMissions = JsonEncodedText.Encode("ActiveMissions");
        private static readonly JsonEncodedText PropName_MissionProgress = JsonEncodedText.Encode("MissionProgress");
        private static readonly JsonEncodedText PropName_OperationPoints = JsonEncodedText.Encode("OperationPoints");
        /// <summary>
        /// From here the keys return to camelCase. Mixed-case acronyms such as gameplayID and
        /// playerID are written exactly as shown. A reader relying on case-insensitive matching
        /// would still accept playerId or PLAYERID for them.
        /// </summary>
        private static readonly JsonEncodedText PropName_playerName = JsonEncodedText.Encode("playerName");
        private static readonly JsonEncodedText PropName_mapName = JsonEncodedText.Encode("mapName");
        private static readonly JsonEncodedText PropName_mapDisplayName = JsonEncodedText.Encode("mapDisplayName");
        private static readonly JsonEncodedText PropName_playerVehicle = JsonEncodedText.Encode("playerVehicle");
        private static readonly JsonEncodedText PropName_dateTime = JsonEncodedText.Encode("dateTime");
        private static readonly JsonEncodedText PropName_gameplayID = JsonEncodedText.Encode("gameplayID");
        private static readonly JsonEncodedText PropName_battleType = JsonEncodedText.Encode("battleType");
        private static readonly JsonEncodedText PropName_hasMods = JsonEncodedText.Encode("hasMods");
        private static readonly JsonEncodedText PropName_playerID = JsonEncodedText.Encode("playerID");
        private static readonly JsonEncodedText PropName_clientVersionFromExe = JsonEncodedText.Encode("clientVersionFromExe");
        private static readonly JsonEncodedText PropName_serverName = JsonEncodedText.Encode("serverName");
        private static readonly JsonEncodedText PropName_accountDBID = JsonEncodedText.Encode("accountDBID");
        /// <summary>
        /// This camelCase block parallels much of the PascalCase one above, under different casing
        /// and, for some entries, different spellings. damageBlockedByArmor, for example, is not a
        /// case variant of DamageBlocked, so case-insensitive reading will not treat the two as one
        /// key.
        /// </summary>
        private static readonly JsonEncodedText PropName_typeCompDescr = JsonEncodedText.Encode("typeCompDescr");
        private static readonly JsonEncodedText PropName_damageDealt = JsonEncodedText.Encode("damageDealt");
        private static readonly JsonEncodedText PropName_damageAssistedRadio = JsonEncodedText.Encode("damageAssistedRadio");
        private static readonly JsonEncodedText PropName_damageAssistedTrack = JsonEncodedText.Encode("damageAssistedTrack");
        private static readonly JsonEncodedText PropName_damageAssistedStun = JsonEncodedText.Encode("damageAssistedStun");
        private static readonly JsonEncodedText PropName_damageBlockedByArmor = JsonEncodedText.Encode("damageBlockedByArmor");
        private static readonly JsonEncodedText PropName_damageReceived = JsonEncodedText.Encode("damageReceived");
        /// <summary>
        /// kills, spotted and shots each have a PascalCase twin above. Both forms are kept because
        /// writing must reproduce whichever casing a given output uses.
        /// </summary>
        private static readonly JsonEncodedText PropName_kills = JsonEncodedText.Encode("kills");
        private static readonly JsonEncodedText PropName_spotted = JsonEncodedText.Encode("spotted");
        private static readonly JsonEncodedText PropName_shots = JsonEncodedText.Encode("shots");
        private static readonly JsonEncodedText PropName_directEnemyHits = JsonEncodedText.Encode("directEnemyHits");
        private static readonly JsonEncodedText PropName_piercingEnemyHits = JsonEncodedText.Encode("piercingEnemyHits");
        private static readonly JsonEncodedText PropName_xp = JsonEncodedText.Encode("xp");
        private static readonly JsonEncodedText PropName_credits = JsonEncodedText.Encode("credits");
        private static readonly JsonEncodedText PropName_capturePoints = JsonEncodedText.Encode("capturePoints");
        private static readonly JsonEncodedText PropName_droppedCapturePoints = JsonEncodedText.Encode("droppedCapturePoints");
        private static readonly JsonEncodedText PropName_mileage = JsonEncodedText.Encode("mileage");
        private static readonly JsonEncodedText PropName_lifeTime = JsonEncodedText.Encode("lifeTime");
        /// <summary>
        /// health has no PascalCase counterpart in this list, so it is written only in this casing.
        /// </summary>
        private static readonly JsonEncodedText PropName_health = JsonEncodedText.Encode("health");
        private static readonly JsonEncodedText PropName_deathReason = JsonEncodedText.Encode("deathReason");
        /// <summary>
        /// deathCount pairs with DeathCount above, while index has no twin. Like every key here,
        /// both are looked up by field name, not by position.
        /// </summary>
        private static readonly JsonEncodedText PropName_index = JsonEncodedText.Encode("index");
        private static readonly JsonEncodedText PropName_deathCount = JsonEncodedText.Encode("deathCount");
        /// <summary>
        /// A new key is added as another static readonly field that encodes its exact JSON text. A
        /// misspelling here would change the written key silently, because case-insensitive reading
        /// only forgives differences in letter case.
        /// </summary>
        private static readonly JsonEncodedText PropName_achievements = JsonEncodedText.Encode("achievements");
    }
}
