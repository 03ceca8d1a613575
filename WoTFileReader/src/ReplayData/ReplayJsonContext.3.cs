using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WoTFileReader.ReplayData;

/// <summary>
/// Source-generierter JSON-Kontext. Eliminiert Reflection, was für AOT-Publish
/// zwingend ist.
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
