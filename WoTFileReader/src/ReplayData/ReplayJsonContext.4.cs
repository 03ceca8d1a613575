/*
 * Describes to System.Text.Json how the replay data types map to JSON and writes some of them
 * straight to a Utf8JsonWriter. RecorderStatsSerializeHandler and ReplayOverviewSerializeHandler
 * each write one object, emitting its properties in a fixed order and handing nested lists and
 * dictionaries to sibling handlers. The ReplayOverview and VehicleData properties cache whatever
 * metadata Options.GetTypeInfo returns for those types. Create_ReplayOverview and
 * Create_VehicleData build that metadata: how to construct an instance, how to read and set each
 * property, and which JSON name each uses. ReplayOverview's metadata carries its fast serialize
 * handler, while VehicleData's has none.
 */
namespace WoTFileReader.ReplayData
{
    internal partial class ReplayJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one RecorderStats as a JSON object whose members always appear in the order
        /// below. Scalars are written inline, and the four list-valued members and PerTank are
        /// handed to the matching list handlers. Each name comes from a PropName_ member rather
        /// than a literal, so the JSON key is whatever that member holds.
        /// </summary>
        private void RecorderStatsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::WoTFileReader.ReplayData.RecorderStats? value)
        {
            // A null record becomes a JSON null rather than an empty object. This means a list
            // handler can call this method for a null element and still produce valid JSON.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            // Every path that opens this object must reach the WriteEndObject at the end; an early
            // return after this point would leave the writer inside an unclosed object.
            writer.WriteStartObject();
            // Numbers are written exactly as stored, with no scaling or rounding. For example, a
            // stored Credits value of 1500 appears as 1500.
            writer.WriteNumber(PropName_TypeCompDescr, value.TypeCompDescr);
            writer.WriteNumber(PropName_TankIndex, value.TankIndex);
            writer.WriteNumber(PropName_DeathCount, value.DeathCount);
            // The name is written first, and the list handler must then write exactly one value
            // (an array or null). Otherwise the next WriteNumber would have no name slot to follow
            // and the object would be malformed.
            writer.WritePropertyName(PropName_PerTank);
            ListRecorderStatsSerializeHandler(writer, value.PerTank);
            // IsPremium is the only boolean in this object and is written as a JSON true or false
            // literal.
            writer.WriteBoolean(PropName_IsPremium, value.IsPremium);
            writer.WriteNumber(PropName_Credits, value.Credits);
            writer.WriteNumber(PropName_OriginalCredits, value.OriginalCredits);
            writer.WriteNumber(PropName_EventCredits, value.EventCredits);
            writer.WriteNumber(PropName_RepairCost, value.RepairCost);
            writer.WriteNumber(PropName_AmmoCost, value.AmmoCost);
            writer.WriteNumber(PropName_AmmoCostGold, value.AmmoCostGold);
            writer.WriteNumber(PropName_ConsumablesCost, value.ConsumablesCost);
            writer.WriteNumber(PropName_ConsumablesCostGold, value.ConsumablesCostGold);
            writer.WriteNumber(PropName_BoostersCost, value.BoostersCost);
            writer.WriteNumber(PropName_PiggyBank, value.PiggyBank);
            writer.WriteNumber(PropName_Crystal, value.Crystal);
            // The factor members are written as their stored integers and are not divided back
            // here. A stored 150 is emitted as 150, and any interpretation is left to the reader.
            writer.WriteNumber(PropName_PremiumCreditsFactor100, value.PremiumCreditsFactor100);
            writer.WriteNumber(PropName_NetCredits, value.NetCredits);
            writer.WriteNumber(PropName_BattleCredits, value.BattleCredits);
            writer.WriteNumber(PropName_Xp, value.Xp);
            writer.WriteNumber(PropName_OriginalXp, value.OriginalXp);
            writer.WriteNumber(PropName_FreeXp, value.FreeXp);
            // As with the other factor fields, the stored value is emitted unchanged, so readers
            // see the integer form rather than a fractional multiplier.
            writer.WriteNumber(PropName_DailyXpFactor10, value.DailyXpFactor10);
            writer.WriteNumber(PropName_PremiumXpFactor100, value.PremiumXpFactor100);
            writer.WriteNumber(PropName_Shots, value.Shots);
            writer.WriteNumber(PropName_DirectHits, value.DirectHits);
            writer.WriteNumber(PropName_Piercings, value.Piercings);
            writer.WriteNumber(PropName_ExplosionHits, value.ExplosionHits);
            writer.WriteNumber(PropName_DamageDealt, value.DamageDealt);
            writer.WriteNumber(PropName_SniperDamageDealt, value.SniperDamageDealt);
            writer.WriteNumber(PropName_DirectHitsReceived, value.DirectHitsReceived);
            writer.WriteNumber(PropName_PiercingsReceived, value.PiercingsReceived);
            writer.WriteNumber(PropName_NoDamageDirectHitsReceived, value.NoDamageDirectHitsReceived);
            writer.WriteNumber(PropName_ExplosionHitsReceived, value.ExplosionHitsReceived);
            writer.WriteNumber(PropName_DamageBlocked, value.DamageBlocked);
            writer.WriteNumber(PropName_DamageReceived, value.DamageReceived);
            writer.WriteNumber(PropName_PotentialDamageReceived, value.PotentialDamageReceived);
            writer.WriteNumber(PropName_TeamDamageDealt, value.TeamDamageDealt);
            writer.WriteNumber(PropName_TeamKills, value.TeamKills);
            writer.WriteNumber(PropName_Damaged, value.Damaged);
            writer.WriteNumber(PropName_Kills, value.Kills);
            writer.WriteNumber(PropName_Spotted, value.Spotted);
            writer.WriteNumber(PropName_AssistRadio, value.AssistRadio);
            writer.WriteNumber(PropName_AssistTrack, value.AssistTrack);
            writer.WriteNumber(PropName_AssistStun, value.AssistStun);
            writer.WriteNumber(PropName_CapturePoints, value.CapturePoints);
            writer.WriteNumber(PropName_DroppedCapturePoints, value.DroppedCapturePoints);
            writer.WriteNumber(PropName_Mileage, value.Mileage);
            writer.WriteNumber(PropName_LifeTime, value.LifeTime);
            writer.WriteNumber(PropName_DeathReason, value.DeathReason);
            writer.WriteNumber(PropName_MarkOfMastery, value.MarkOfMastery);
            writer.WriteNumber(PropName_MarksOnGun, value.MarksOnGun);
            // The remaining members are collections, each written as a name followed by a call
            // into the handler for that element type. Their relative order is part of the output
            // shape.
            writer.WritePropertyName(PropName_Interactions);
            ListEnemyInteractionSerializeHandler(writer, value.Interactions);
            writer.WritePropertyName(PropName_ActiveMissions);
            // ActiveMissions is a list of plain integers, so it uses the shared Int32 list handler
            // rather than a record handler.
            ListInt32SerializeHandler(writer, value.ActiveMissions);
            writer.WritePropertyName(PropName_MissionProgress);
            ListMissionProgressSerializeHandler(writer, value.MissionProgress);
            writer.WritePropertyName(PropName_OperationPoints);
            ListOperationPointsSerializeHandler(writer, value.OperationPoints);
            // Closes the object opened above and balances the writer's depth after the nested list
            // handlers have returned.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the ReplayOverview metadata, fetching it once from Options.GetTypeInfo and
        /// storing it in the property's backing field. Later reads return the stored instance. The
        /// cast requires the options to return the generic JsonTypeInfo for this exact type, or an
        /// InvalidCastException is thrown.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.ReplayOverview> ReplayOverview
        {
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.ReplayOverview>)Options.GetTypeInfo(typeof(global::WoTFileReader.ReplayData.ReplayOverview)));
        }

        /// <summary>
        /// Builds the metadata for ReplayOverview. If the options supply a runtime custom converter
        /// for the type, TryGetTypeInfoForRuntimeCustomConverter yields that info and the object
        /// description below is skipped entirely. In both cases the result is stamped with this
        /// context as its originating resolver before being returned.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.ReplayOverview> Create_ReplayOverview(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WoTFileReader.ReplayData.ReplayOverview>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.ReplayOverview>? jsonTypeInfo))
            {
                // Describes ReplayOverview as a plain object. It is built with its parameterless
                // constructor and then filled through the property setters, because no
                // parameterized constructor creator is given.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WoTFileReader.ReplayData.ReplayOverview>
                {
                    // During deserialization an empty instance is created first, and each JSON
                    // member found is then applied through the matching Setter from
                    // ReplayOverviewPropInit.
                    ObjectCreator = static () => new global::WoTFileReader.ReplayData.ReplayOverview(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ReplayOverviewPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = ReplayOverviewSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WoTFileReader.ReplayData.ReplayOverview>(options, objectInfo);
                // A null NumberHandling means this type sets no override, so number handling
                // follows the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, including when the info came from a custom converter, so the
            // info reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the twelve property descriptions for ReplayOverview in a fixed order: eight
        /// strings, an int, a bool, a long and a dictionary. Each getter and setter casts the
        /// object to ReplayOverview, so passing any other type throws. Most JSON names are the CLR
        /// name with a lowercase first letter (PlayerName becomes playerName). The exception is
        /// ClientVersion, which maps to clientVersionFromExe.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ReplayOverviewPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of infoN entries stored below, indices 0
            // through 11. Adding a property without enlarging the array throws
            // IndexOutOfRangeException, and a slot left unassigned stays null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            // The string setters use the null-forgiving operator, which only silences a compiler
            // warning. A JSON null for playerName is still stored as null.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // IsProperty and IsPublic describe a public property rather than a field, and a
                // null Converter leaves the choice of string converter to the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerName,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerName",
                JsonPropertyName = "playerName",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("PlayerName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            // The position in the array fixes this property's place among the twelve;
            // CreatePropertyInfo binds the description to the same options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).MapName,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).MapName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MapName",
                JsonPropertyName = "mapName",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("MapName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).MapDisplayName,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).MapDisplayName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MapDisplayName",
                JsonPropertyName = "mapDisplayName",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("MapDisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            // PlayerVehicle is kept as a raw string, so no lookup or validation of the value
            // happens here.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerVehicle,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerVehicle = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerVehicle",
                JsonPropertyName = "playerVehicle",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("PlayerVehicle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
            // DateTime is declared as a string, not a System.DateTime, so its text passes through
            // unparsed in both directions.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).DateTime,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).DateTime = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DateTime",
                JsonPropertyName = "dateTime",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("DateTime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            // GameplayID is likewise a string, so digits or other characters are kept exactly as
            // read.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).GameplayID,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).GameplayID = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameplayID",
                JsonPropertyName = "gameplayID",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("GameplayID", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            // BattleType is an int. With NumberHandling null, a quoted number such as "1" is
            // rejected unless the options allow reading numbers from strings.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).BattleType,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).BattleType = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BattleType",
                JsonPropertyName = "battleType",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("BattleType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
            // For the bool the setter's null-forgiving operator has no effect, since a value type
            // cannot be null.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).HasMods,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).HasMods = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasMods",
                JsonPropertyName = "hasMods",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("HasMods", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            // PlayerID is a long, so values beyond the 32-bit range, such as 3000000000,
            // round-trip without overflow.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerID,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).PlayerID = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerID",
                JsonPropertyName = "playerID",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("PlayerID", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info8);
            // The CLR name and the JSON name differ here. The property is read and written as
            // clientVersionFromExe, and a JSON member called clientVersion would not bind to it.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).ClientVersion,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).ClientVersion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientVersion",
                JsonPropertyName = "clientVersionFromExe",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("ClientVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info9);
            // ServerName follows the usual pattern, with the JSON name serverName.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).ServerName,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).ServerName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServerName",
                JsonPropertyName = "serverName",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("ServerName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info10);
            // Vehicles maps string keys to VehicleData. Its setter has no null-forgiving operator
            // because the property type itself is used as declared.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::WoTFileReader.ReplayData.VehicleData>>
            {
                // No converter is named, so the dictionary's keys become JSON member names and its
                // values use VehicleData's metadata as resolved from the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WoTFileReader.ReplayData.ReplayOverview),
                Converter = null,
                Getter = static obj => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).Vehicles,
                Setter = static (obj, value) => ((global::WoTFileReader.ReplayData.ReplayOverview)obj).Vehicles = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Vehicles",
                JsonPropertyName = "vehicles",
                AttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.ReplayOverview).GetProperty("Vehicles", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, global::WoTFileReader.ReplayData.VehicleData>), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::WoTFileReader.ReplayData.VehicleData>>(options, info11);
            // Returns the completed array, in which slot order matches the order of the writes in
            // ReplayOverviewSerializeHandler.
            return properties;
        }
        /// <summary>
        /// Writes one ReplayOverview directly, emitting the same twelve members in the same order
        /// and under the same JSON names as the metadata above. A change to a name or type must be
        /// made in both places, or output will differ between this method and the metadata-driven
        /// path.
        /// </summary>
        private void ReplayOverviewSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::WoTFileReader.ReplayData.ReplayOverview? value)
        {
            // A null overview is written as a JSON null instead of an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // WriteString emits a JSON null when the string is null, so a missing player name is
            // written as playerName: null rather than being omitted.
            writer.WriteString(PropName_playerName, value.PlayerName);
            writer.WriteString(PropName_mapName, value.MapName);
            writer.WriteString(PropName_mapDisplayName, value.MapDisplayName);
            writer.WriteString(PropName_playerVehicle, value.PlayerVehicle);
            // DateTime is written as a JSON string because the property holds text; no date
            // formatting is applied.
            writer.WriteString(PropName_dateTime, value.DateTime);
            writer.WriteString(PropName_gameplayID, value.GameplayID);
            // BattleType and PlayerID are written as bare JSON numbers, matching the int and long
            // property types.
            writer.WriteNumber(PropName_battleType, value.BattleType);
            writer.WriteBoolean(PropName_hasMods, value.HasMods);
            writer.WriteNumber(PropName_playerID, value.PlayerID);
            // The C# property ClientVersion is written under the clientVersionFromExe name,
            // mirroring JsonPropertyName in ReplayOverviewPropInit.
            writer.WriteString(PropName_clientVersionFromExe, value.ClientVersion);
            writer.WriteString(PropName_serverName, value.ServerName);
            // The dictionary handler writes the value that follows this name, so it must produce
            // exactly one JSON value.
            writer.WritePropertyName(PropName_vehicles);
            DictionaryStringVehicleDataSerializeHandler(writer, value.Vehicles);
            // Closes the object opened at the start of this method.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the VehicleData metadata, caching the first result of Options.GetTypeInfo in the
        /// property's backing field just as the ReplayOverview property does.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.VehicleData> VehicleData
        {
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.VehicleData>)Options.GetTypeInfo(typeof(global::WoTFileReader.ReplayData.VehicleData)));
        }

        /// <summary>
        /// Builds the metadata for VehicleData along the same path as Create_ReplayOverview: a
        /// runtime custom converter wins if present, and otherwise an object description is built.
        /// Either way this context is recorded as the originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.VehicleData> Create_VehicleData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WoTFileReader.ReplayData.VehicleData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.ReplayData.VehicleData>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WoTFileReader.ReplayData.VehicleData>
                {
                    // VehicleData is created through its parameterless constructor, and its
                    // members are then set one by one during deserialization.
                    ObjectCreator = static () => new global::WoTFileReader.ReplayData.VehicleData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VehicleDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WoTFileReader.ReplayData.VehicleData).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WoTFileReader.ReplayData.VehicleData>(options, objectInfo);
                // A null NumberHandling leaves number handling for this type to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Assigned after either branch so the returned info is always tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
