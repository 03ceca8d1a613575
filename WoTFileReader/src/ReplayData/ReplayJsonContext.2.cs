using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WoTFileReader.ReplayData;
// ══════════════════════════════════════════════════     AOT / SOURCE GENERATION CONTEXT     ═══════════════════════════════════════════════════
// Add every type that your code will serialise / deserialise.
// The source-gen option below is the key – it allows reading numbers that are stored as strings.

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]

[JsonSerializable(typeof(ReplayOverview))]
[JsonSerializable(typeof(BattleResult))]
[JsonSerializable(typeof(Dictionary<string, VehicleData>))]
[JsonSerializable(typeof(RecorderStats))]
internal partial class ReplayJsonContext : JsonSerializerContext { }
