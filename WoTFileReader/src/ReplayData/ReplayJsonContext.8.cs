namespace WoTFileReader.ReplayData;

using System.Collections.Generic;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(ReplayOverview))]
[JsonSerializable(typeof(BattleResult))]
[JsonSerializable(typeof(Dictionary<string, VehicleData>))]
[JsonSerializable(typeof(RecorderStats))]
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
partial class ReplayJsonContext : JsonSerializerContext;
