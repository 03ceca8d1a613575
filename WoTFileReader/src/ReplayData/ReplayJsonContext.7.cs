using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace WoTFileReader.ReplayData;

/// <summary>
/// Source-generated JSON serializer context for replay data types.
/// Eliminates reflection-based serialization for better performance and AOT/trimmed compatibility.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(ReplayOverview))]
[JsonSerializable(typeof(BattleResult))]
[JsonSerializable(typeof(Dictionary<string, VehicleData>))]
[JsonSerializable(typeof(RecorderStats))]
internal partial class ReplayJsonContext : JsonSerializerContext
{
}
